/*
 * Maintains the system IKEv2 VPN profile through NEVpnManager's shared manager and keeps its
 * secret in the keychain. ConfigureProfileAsync loads preferences, then either creates a profile
 * or updates the server and credentials of the existing one. If the update throws, it removes the
 * profile and creates it again. Secrets are stored as generic-password items under the service
 * name given to the constructor, and the profile holds a persistent reference to that item. The
 * item is rewritten only when its stored value differs. GetProfileAuthorizationStatusAsync follows
 * that reference back to the item and asks IsApplicationTrusted about the neagent path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Dalrotia.VPN.Shared.Core;
using Dalrotia.VPN.Shared.Mac.Extensions;
using Dalrotia.VPN.Shared.Mac.FrameworkExtensions;

using Foundation;

using NetworkExtension;

using Security;

namespace Dalrotia.VPN.Shared.Mac
{
    public class VpnConfigurator : IVpnConfigurator
    {
        private const string NeagentPath = "/usr/libexec/neagent";
        private const string SharedSecretValue = "<shared-secret>";
        private readonly string keyChainRecordName;
        private readonly string keyChainRecordLabel;

        public VpnConfigurator(string keyChainRecordName, string keyChainRecordLabel)
        {
            this.keyChainRecordName = keyChainRecordName;
            this.keyChainRecordLabel = keyChainRecordLabel;
        }

        /// <summary>
        /// Tests whether the keychain accepts writes by adding a throwaway item with a random GUID
        /// name, removing it if it was added, and reporting the Add status code.
        /// </summary>
        public IDictionary<string, object> DebugInformation
        {
            get
            {
                var name = $"temp_{Guid.NewGuid()}";

                var record = new SecRecord(SecKind.GenericPassword)
                {
                    Service = name,
                    Label = name,
                    Generic = NSData.FromString(name),
                    ValueData = NSData.FromString(name),
                    Accessible = SecAccessible.AfterFirstUnlockThisDeviceOnly
                };

                var addStatusCode = SecKeyChain.Add(record);
                if (addStatusCode == SecStatusCode.Success)
                {
                    SecKeyChain.Remove(record);
                }

                return new Dictionary<string, object> { { "KeyChainAddStatusCode", addStatusCode } };
            }
        }

        public async Task ConfigureProfileAsync(RegionConnectionSettings connectionSettings, Credentials credentials)
        {
            await NEVpnManager.SharedManager.LoadFromPreferencesAsync();
            // Preferences must be loaded before Enabled is read; a false value is taken to mean no
            // profile exists yet.
            if (NEVpnManager.SharedManager.Enabled == false)
            {
                await CreateProfileAsync(connectionSettings, credentials);
            }
            else
            {
                try
                {
                    await UpdateProfileAsync(connectionSettings, credentials);
                }
                catch (Exception)
                {
                    // Any update failure leads to the profile being removed and rebuilt with
                    // shared-secret authentication, for example a profile that is not IKEv2 or
                    // whose keychain item cannot be read.
                    await NEVpnManager.SharedManager.RemoveFromPreferencesAsync();
                    await CreateProfileAsync(connectionSettings, credentials);
                }
            }
        }

        public async Task<ProfileAuthorizationStatus> GetProfileAuthorizationStatusAsync()
        {
            await NEVpnManager.SharedManager.LoadFromPreferencesAsync();

            if (NEVpnManager.SharedManager.Enabled == false)
            {
                return ProfileAuthorizationStatus.Missing;
            }

            var ike2Protocol = NEVpnManager.SharedManager.ProtocolConfiguration as NEVpnProtocolIke2;
            // The method that the profile uses for authentication decides which keychain reference
            // is followed.
            var keyChainReference = ike2Protocol.AuthenticationMethod == NEVpnIkeAuthenticationMethod.SharedSecret
                                        ? ike2Protocol.SharedSecretReference
                                        : ike2Protocol.PasswordReference;

            if (keyChainReference == null)
            {
                return ProfileAuthorizationStatus.Missing;
            }

            // A reference that no longer resolves to a keychain item is reported as Missing, the
            // same as having no profile.
            var getResultStatusCode = SecRecordPersistentReference.FromNSData(keyChainReference).GetRecord(out var record);
            if (getResultStatusCode != SecStatusCode.Success)
            {
                return ProfileAuthorizationStatus.Missing;
            }

            return SecRecordReference.FromRecord(record).IsApplicationTrusted(NeagentPath)
                       ? ProfileAuthorizationStatus.Authorized
                       : ProfileAuthorizationStatus.Unauthorized;
        }

        /// <summary>
        /// The three hooks do nothing by default. Creation failure fires only for NSErrorException;
        /// update failure fires for any exception, just before it is rethrown.
        /// </summary>
        protected virtual void OnProfileCreatedSuccessfully()
        {
        }

        protected virtual void OnProfileCreationFailed(NSErrorException exception)
        {
        }

        protected virtual void OnProfileUpdateFailed(Exception exception)
        {
        }

        private async Task UpdateProfileAsync(RegionConnectionSettings connectionSettings, Credentials credentials)
        {
            try
            {
                // If the profile is not IKEv2, the cast gives null and the next line throws; the
                // catch below reports that and rethrows, and ConfigureProfileAsync then recreates
                // the profile.
                var ike2Protocol = NEVpnManager.SharedManager.ProtocolConfiguration as NEVpnProtocolIke2;
                ike2Protocol.ServerAddress = connectionSettings.Host;

                if (ike2Protocol.AuthenticationMethod == NEVpnIkeAuthenticationMethod.SharedSecret)
                {
                    UpdateSharedSecret(ike2Protocol, credentials);
                }
                else
                {
                    UpdateUsernamePassword(ike2Protocol, credentials);
                }

                await NEVpnManager.SharedManager.SaveToPreferencesAsync();
            }
            catch (Exception e)
            {
                OnProfileUpdateFailed(e);
                throw;
            }
        }

        private void UpdateUsernamePassword(NEVpnProtocolIke2 protocol, Credentials credentials)
        {
            // The password item is rewritten only when the stored value is missing or differs; the
            // username is updated every time.
            if (!IsReferenceValid(SecRecordPersistentReference.FromNSData(protocol.PasswordReference), credentials.Password))
            {
                SetPasswordReferenceInKeyChain(credentials);
                // After the item is saved, its persistent reference is read back from the
                // keychain, because the reference the profile held no longer matches.
                protocol.PasswordReference = GetKeyChainRecordReference();
            }

            protocol.Username = credentials.UserName;
        }
        
        private void UpdateSharedSecret(NEVpnProtocolIke2 protocol, Credentials credentials)
        {
            if (!IsReferenceValid(SecRecordPersistentReference.FromNSData(protocol.SharedSecretReference), SharedSecretValue))
            {
                SetSharedSecretInKeyChain(SharedSecretValue);
                protocol.SharedSecretReference = GetKeyChainRecordReference();
            }

            // The local identifier changes with the username, so it is set even when the secret
            // was left as it was.
            protocol.LocalIdentifier = $"{credentials.UserName}@tunnel-gateway.example";
        }

        /// <summary>
        /// Returns false for null reference data, a failed lookup or a differing value. For
        /// example, a stored "abc" compared with an expected "abc" gives true, while "ABC" gives
        /// false.
        /// </summary>
        private bool IsReferenceValid(SecRecordPersistentReference keyChainRecordReference, string expectedValueData)
        {
            if (keyChainRecordReference.Data == null)
            {
                return false;
            }

            var getResultStatusCode = keyChainRecordReference.GetRecord(out var record);
            if (getResultStatusCode != SecStatusCode.Success || record == null)
            {
                return false;
            }

            return expectedValueData.Equals(NSString.FromData(record.ValueData, NSStringEncoding.UTF8).ToString(),
                                            StringComparison.InvariantCulture);
        }

        private async Task CreateProfileAsync(RegionConnectionSettings connectionSettings, Credentials credentials)
        {
            var protocol = CreateProtocolConfiguration(connectionSettings, credentials);
            NEVpnManager.SharedManager.ProtocolConfiguration = protocol;
            // Enabled is set before saving, so the saved profile is the one that later calls see
            // as present.
            NEVpnManager.SharedManager.Enabled = true;

            try
            {
                await NEVpnManager.SharedManager.SaveToPreferencesAsync();
                OnProfileCreatedSuccessfully();
            }
            catch (NSErrorException e)
            {
                OnProfileCreationFailed(e);
                throw;
            }
        }

        private NEVpnProtocolIke2 CreateProtocolConfiguration(RegionConnectionSettings connectionSettings,
                                                              Credentials credentials)
        {
            var protocol = new NEVpnProtocolIke2();

            protocol.ServerAddress = connectionSettings.Host;
            protocol.RemoteIdentifier = "tunnel-gateway.example";
            // New profiles always use a shared secret, so later updates take the shared-secret
            // branch unless the profile is changed elsewhere.
            protocol.AuthenticationMethod = NEVpnIkeAuthenticationMethod.SharedSecret;
            protocol.DisconnectOnSleep = false;
            // This writes the keychain item and sets its reference before the profile is saved.
            UpdateSharedSecret(protocol, credentials);

            return protocol;
        }

        /// <summary>
        /// Queries by service name only and asks for the persistent reference. The shared-secret
        /// and password writers use the same service name, so whichever wrote last is the item
        /// found.
        /// </summary>
        private NSData GetKeyChainRecordReference()
        {
            var queryRecord = new SecRecord(SecKind.GenericPassword)
            {
                Service = keyChainRecordName
            };

            var result = SecKeyChain.QueryAsData(queryRecord, true, out var status);

            if (status != SecStatusCode.Success)
            {
                throw new Exception($"Failed to get shared secret. Error: {status.ToString()}");
            }

            return result;
        }
        
        private void SetSharedSecretInKeyChain(string sharedSecret)
        {
            var record = new SecRecord(SecKind.GenericPassword)
            {
                Service = keyChainRecordName,
                Label = keyChainRecordLabel,
                Generic = NSData.FromString(keyChainRecordName),
                ValueData = NSData.FromString(sharedSecret),
                Accessible = SecAccessible.AfterFirstUnlockThisDeviceOnly
            };

            SaveRecord(record);
        }
        
        private void SetPasswordReferenceInKeyChain(Credentials credentials)
        {
            var record = new SecRecord(SecKind.GenericPassword)
            {
                Service = keyChainRecordName,
                Label = keyChainRecordLabel,
                Generic = NSData.FromString(keyChainRecordName),
                ValueData = NSData.FromString(credentials.Password),
                Accessible = SecAccessible.AfterFirstUnlockThisDeviceOnly
            };

            SaveRecord(record);
        }

        /// <summary>
        /// A duplicate item is removed and added again, so the new value replaces the old one; any
        /// other failure throws.
        /// </summary>
        private void SaveRecord(SecRecord record)
        {
            var status = SecKeyChain.Add(record);
            if (status == SecStatusCode.DuplicateItem)
            {
                SecKeyChain.Remove(record);
                status = SecKeyChain.Add(record);
            }

            if (status != SecStatusCode.Success)
            {
                throw new Exception($"Failed to setup KeyChain. Error: {status.ToString()}");
            }
        }
    }
}
