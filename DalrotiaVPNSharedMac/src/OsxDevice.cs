using System;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.Shared.OSX
{
    /// <summary>
    /// macOS sets APP_SANDBOX_CONTAINER_ID in sandboxed apps.
    /// </summary>
    public class OsxDevice : IDevice
    {
        public bool IsSandboxed() => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID"));
    }
}
