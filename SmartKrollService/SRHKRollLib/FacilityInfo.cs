using System;
using System.Data;

namespace SRHKRollLib
{
    public class FacilityInfo
    {
        /// <summary>
        /// Id of the facility of that name; 0 when Kroll has none
        /// </summary>
        public int GetFacilityID(String facility_name)
        {
            DataTable table = KrollDatabase.Fill("Facilities", "Facility",
                "SELECT ID FROM Facility WHERE Name = ?", facility_name).Tables[0];
            return table.Rows.Count == 0 ? 0 : Convert.ToInt32(table.Rows[0]["ID"]);
        }

        /// <summary>
        /// The facility as XML
        /// </summary>
        public String GetFacilityInfo(int facility_id, String facility_name)
        {
            return KrollDatabase.Fill("Facilities", "Facility",
                "SELECT ID, Name, Address, City, Province, PostalCode, Phone FROM Facility WHERE ID = ?", facility_id).GetXml();
        }
    }
}
