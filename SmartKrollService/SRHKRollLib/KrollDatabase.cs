using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;

namespace SRHKRollLib
{
    /// <summary>
    /// Runs a query on the Kroll database named by the "Kroll" connection string of the service's config
    /// </summary>
    internal static class KrollDatabase
    {
        public static DataSet Fill(String dataSetName, String tableName, String sql, params Object[] values)
        {
            using (OdbcConnection connection = new OdbcConnection(ConfigurationManager.ConnectionStrings["Kroll"].ConnectionString))
            using (OdbcCommand command = new OdbcCommand(sql, connection))
            {
                foreach (Object value in values)
                {
                    command.Parameters.AddWithValue("?", value);
                }
                DataSet dataSet = new DataSet(dataSetName);
                new OdbcDataAdapter(command).Fill(dataSet, tableName);
                return dataSet;
            }
        }
    }
}
