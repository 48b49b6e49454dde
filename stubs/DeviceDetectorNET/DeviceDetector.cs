// Stand-in for the DeviceDetector.NET package, which NuGet does not serve here. It holds only the
// members that Alsano.CommonUtils.Misc.AlsanoDeviceDetector calls, and hands the parsing on to the
// UAParser package, whose OS family gives the name ("iOS", "Android", ...).
using UAParser;

namespace DeviceDetectorNET
{
    public class DeviceDetector
    {
        private static readonly Parser UserAgentParser = Parser.GetDefault();
        private readonly string _userAgent;
        private OsResult _os;

        public DeviceDetector(string userAgent)
        {
            _userAgent = userAgent ?? "";
        }

        /// <summary>
        /// Versions are cut to this many parts; only the OS name is given here, which no
        /// truncation changes.
        /// </summary>
        public static void SetVersionTruncation(int versionTruncation)
        {
        }

        public void Parse()
        {
            _os = new OsResult(new OsMatch(UserAgentParser.ParseOS(_userAgent).Family));
        }

        public OsResult GetOs() => _os;
    }

    public record OsMatch(string Name);

    public record OsResult(OsMatch Match);
}
