using System;
using System.Security.Cryptography;
using System.Text;
using Dalrotia.Utilities.Mac;
using Dalrotia.Utilities.Pcl;

namespace Dalrotia.VPN.Shared.Mac
{
    public class MacVpnApplicationIds
    {
        private readonly IOsInfo osInfo = new OsInfo();
        private string clientId;

        public string ClientId
        {
            get
            {
                if (string.IsNullOrEmpty(clientId))
                {
                    clientId = GenerateUniqueId("dalrotia.backend");
                }

                return clientId;
            }
        }

        private string GenerateUniqueId(string flavor)
        {
            var uuid = osInfo.PlatformUUID.ToUpperInvariant().Replace("-", string.Empty);

            using (var algo = SHA1.Create())
            {
                var hash = algo.ComputeHash(Encoding.UTF8.GetBytes($"{uuid}.{flavor}"));
                var id = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                return id;
            }
        }
    }
}
