/*
 * Decides whether a keychain item's access object lists the application at a given path as
 * trusted, by reading each ACL's trusted applications and comparing them with that path's data,
 * built once and shared across ACLs.
 */
using Dalrotia.VPN.Shared.Mac.Extensions;
using Dalrotia.VPN.Shared.Mac.FrameworkExtensions;
using System;
using System.Linq;

namespace Dalrotia.VPN.Shared.Mac.Extensions
{
    public static class SecRecordReferenceExtensions
    {
        public static bool IsApplicationTrusted(this SecRecordReference secRecord, string applicationPath)
        {
            using var secRecordAccessReference = secRecord.GetAccessReference();
            // A zero handle means no access object was obtained, so the item counts as not
            // trusting the application.
            if (secRecordAccessReference.Handle == IntPtr.Zero)
                return false;

            var accessControlLists = SecurityFramework.SecAccessCopyACLList(secRecordAccessReference);

            //Lazy is important, because we dont want to have COM interop things, unless the scenario really happens (soon as the first ACL is available)
            var trustedApplicationData = new Lazy<CoreFoundationData>(() => GetTrustedApplicationData(applicationPath));

            // Any stops at the first ACL that lists the application; an empty ACL list yields
            // false.
            return accessControlLists.Any(acl => IsApplicationTrusted(acl, trustedApplicationData));
        }

        private static CoreFoundationObject GetAccessReference(this SecRecordReference record)
        {
            return SecurityFramework.SecKeychainItemCopyAccess(record.Handle);
        }

        private static CoreFoundationData GetTrustedApplicationData(string appPath)
        {
            return SecurityFramework.SecTrustedApplicationCopyData(SecurityFramework.SecTrustedApplicationCreateFromPath(appPath));
        }

        private static bool IsApplicationTrusted(CoreFoundationObject aclData, Lazy<CoreFoundationData> applicationData)
        {
            CoreFoundationObject[] trustedApplications;
            CoreFoundation.CFString description;
            ushort promptSelector;
            SecurityFramework.SecACLCopyContents(aclData, out trustedApplications, out description, out promptSelector);
            // Matches are decided by comparing string forms of the copied data; the first
            // comparison forces the lazy path data, later ones reuse it.
            return trustedApplications.Any(data => SecurityFramework.SecTrustedApplicationCopyData(data).ToString() == applicationData.Value.ToString());
        }
    }
}
