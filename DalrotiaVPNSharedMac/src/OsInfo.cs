using Dalrotia.Utilities.Pcl;
using Dalrotia.VPN.Shared.Mac.Native;

namespace Dalrotia.Utilities.Mac
{
    /// <summary>
    /// Operating system facts, read through the native SystemUtilities.
    /// </summary>
    public class OsInfo : IOsInfo
    {
        public string PlatformUUID => new SystemUtilities().QuerySystemUUID;
    }
}
