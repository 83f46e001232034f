/*
 * Result codes for the report service, built like the Kroll codes: "RM", a step number in the tens
 * digit, and a last digit of 0 for success or 1 for failure.
 */
namespace SmartPaper.API.ResponseCodes
{
    public static class ReportManagerResponseCodes
    {
        /// <summary>
        /// The tens digit runs from 0 to 7, one per stage, from service start to drawing field
        /// data.
        /// </summary>
        public const string REPORT_SERVICE_START_SUCCESS = "RM1000";
        public const string REPORT_SERVICE_START_FAIL = "RM1001";
        public const string GET_PRINT_QUEUE_SUCCESS = "RM1010";
        public const string GET_PRINT_QUEUE_FAIL = "RM1011";
        public const string UPDATE_PRINT_QUEUE_SUCCESS = "RM1020";
        public const string UPDATE_PRINT_QUEUE_FAIL = "RM1021";
        public const string PRINT_FILE_SUCCESS = "RM1030";
        public const string PRINT_FILE_FAIL = "RM1031";
        public const string CONVERT_TO_GRAY_SUCCESS = "RM1040";
        public const string CONVERT_TO_GRAY_FAIL = "RM1041";
        public const string PRINT_SUCCESS = "RM1050";
        public const string PRINT_FAIL = "RM1051";
        public const string PRINT_PAGE_SUCCESS = "RM1060";
        public const string PRINT_PAGE_FAIL = "RM1061";
        public const string DRAW_FIELD_DATA_SUCCESS = "RM1070";
        public const string DRAW_FIELD_DATA_FAIL = "RM1071";
    }
}
