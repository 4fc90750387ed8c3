using System.Reflection;

[assembly: AssemblyTitle("MixSwitch")]
[assembly: AssemblyProduct("MixSwitch")]
[assembly: AssemblyVersion(MixSwitch.AppInfo.Version + ".0")]
[assembly: AssemblyFileVersion(MixSwitch.AppInfo.Version)]

namespace MixSwitch {
    internal static class AppInfo {
        public const string Version = "0.2.0";
    }
}
