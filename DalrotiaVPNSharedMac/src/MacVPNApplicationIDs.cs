/*
 * Derives stable per-machine identifiers from the platform UUID. The UUID is uppercased and
 * stripped of dashes, joined to a purpose tag, hashed with SHA-1 and rendered as 40 lowercase hex
 * characters. ClientId caches its value; TrackingId recomputes it on each read, which gives the
 * same result on the same machine.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Dalrotia.Utilities.Mac;
using Dalrotia.Utilities.Pcl;
using Dalrotia.VPN.Core;

namespace Dalrotia.VPN.Shared.Mac
{
    public class MacVpnApplicationIds : IApplicationIds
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

        public string TrackingId => GenerateUniqueId("dalrotia.tracking");

        private string GenerateUniqueId(string flavor)
        {
            // For example "ab-12" becomes "AB12", and the hashed text is then "AB12.<flavor>", so
            // each flavor gives a different id from the same machine.
            var uuid = osInfo.PlatformUUID.ToUpperInvariant().Replace("-", string.Empty);

            using (var algo = SHA1.Create())
            {
                var hash = algo.ComputeHash(Encoding.UTF8.GetBytes($"{uuid}.{flavor}"));
                // BitConverter produces "0A-1B-…"; removing the dashes and lowercasing gives
                // "0a1b…", 40 characters for the 20-byte hash.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
