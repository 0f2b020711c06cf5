/*
 * Holds an API base address and a heartbeat secret as public compile-time constants.
 */
namespace SELTETEC.Services
{
    public static class ApiConfig
    {
        public const string BaseUrl = "https://api.example/";
        public const string HeartbeatSecret = "YOUR_HEARTBEAT_SECRET";
    }
}
