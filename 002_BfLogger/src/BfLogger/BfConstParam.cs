/*
 * Shared string settings: a log format version tag and base URLs for the release and development
 * analytics servers.
 */
namespace BfLogger
{
    public static class BfConstParam
    {
        public static string BFIRST_LOG_VERSION_100 = "B-First_Software_Log_1.00";
        public static string BFIRST_SERVER_BASE_URL_FOR_RELEASE = "https://app.analytics.example/Analytics/1.0/";
        public static string BFIRST_SERVER_BASE_URL_FOR_DEVELOPMENT = "https://dev-app.analytics.example/Analytics/1.0/";
    }
}
