/*
 * Extension methods that reach Keychain attributes the managed SecRecord has no property for, by
 * writing raw keys straight into the record's underlying dictionary. GetRecord turns a persistent
 * reference back into a full record through a Keychain query. SetTrustedApplications builds an
 * access object from application paths and attaches it to a record before that record is added.
 */
using Dalrotia.VPN.Shared.Mac.FrameworkExtensions;

using Foundation;

using Security;

namespace Dalrotia.VPN.Shared.Mac.Extensions
{
    public static class SecRecordPersistentReferenceExtensions
    {
        public static SecStatusCode GetRecord(
            this SecRecordPersistentReference reference,
            out SecRecord record)
        {
            // The query starts empty and gets only the persistent-reference key, so the lookup
            // matches on that reference alone; the cast expects ToDictionary to hand back a
            // mutable dictionary that is edited in place.
            var query = new SecRecord();
            (query.ToDictionary() as NSMutableDictionary).LowlevelSetObject(reference.Data.Handle, SecurityFramework.SecValuePersistentRef);
            record = SecKeyChain.QueryAsRecord(query, out var statusCode);
            return statusCode;
        }
    }

    public static class SecRecordExtensions
    {
        public static void SetTrustedApplications(
            this SecRecord secRecord,
            string[] trustedApplications,
            string description)
        {
            // The access wrapper is disposed, releasing its handle, once it has been written into
            // the record's dictionary.
            using var accessReference = CreateAccessReference(trustedApplications, description);
            SetAccessReference(secRecord, accessReference);
        }

        private static CoreFoundationObject CreateAccessReference(
            string[] trustedApplications,
            string description)
        {
            var applicationsArray = new NSMutableArray();

            // Each path becomes a trusted-application object; a path the Security framework
            // rejects throws SecurityException and stops the loop.
            foreach (var application in trustedApplications)
            {
                var appReference = SecurityFramework.SecTrustedApplicationCreateFromPath(application);
                applicationsArray.Add(appReference);
            }

            // The description and the list of trusted applications together form the access
            // object; a failing status throws instead of returning.
            return SecurityFramework.SecAccessCreate(new CoreFoundation.CFString(description), applicationsArray);
        }

        private static void SetAccessReference(SecRecord secRecord, CoreFoundationObject access)
        {
            (secRecord.ToDictionary() as NSMutableDictionary).LowlevelSetObject(
                access.Handle,
                SecurityFramework.SecAttrAccess);
        }
    }
}
