/*
 * Wraps DeviceDetectorNET to tell the operating system of a user agent. The constructor sets
 * version truncation and binds the agent string, and each IsIos or IsAndroid call parses again and
 * compares the OS name case-insensitively.
 */
namespace Alsano.CommonUtils.Misc
{
    public class AlsanoDeviceDetector
    {
        private readonly DeviceDetectorNET.DeviceDetector _deviceDetector;

        public AlsanoDeviceDetector(string userAgent)
        {
            // SetVersionTruncation is static, so this changes the setting for every detector in
            // the process.
            DeviceDetectorNET.DeviceDetector.SetVersionTruncation(-1);
            _deviceDetector = new DeviceDetectorNET.DeviceDetector(userAgent);
        }

        public bool IsIos()
        {
            return GetOs().ToLower() == "ios";
        }
        public bool IsAndroid()
        {
            return GetOs().ToLower() == "android";
        }

        private string GetOs()
        {
            _deviceDetector.Parse();
            return _deviceDetector.GetOs().Match.Name;
        }
    }
}
