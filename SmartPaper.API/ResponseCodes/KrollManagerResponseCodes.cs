/*
 * Fixed result codes for the Kroll service: "KM", then a step number in the tens digit, ending in
 * 0 for success or 1 for failure.
 */
namespace SmartPaper.API.ResponseCodes
{
    public static class KrollManagerResponseCodes
    {
        public const string KROLL_SERVICE_START_SUCCESS = "KM1000";
        public const string KROLL_SERVICE_START_FAIL = "KM1001";
        public const string GET_KROLL_QUEUE_SUCCESS = "KM1010";
        public const string GET_KROLL_QUEUE_FAIL = "KM1011";
        public const string GET_CREATE_OUTPUT_FILE_SUCCESS = "KM1020";
        public const string GET_CREATE_OUTPUT_FILE_FAIL = "KM1021";
    }
}
