// Stand-in for Xamarin.Mac's Security: an in-memory keychain of generic passwords, each a
// dictionary of attributes found by class and service, with a persistent reference and an
// optional access list of trusted application paths.
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using ObjCRuntime;

namespace Security
{
    public enum SecKind { GenericPassword = 1 }

    public enum SecAccessible { AfterFirstUnlockThisDeviceOnly = 5 }

    public enum SecStatusCode { Success = 0, Param = -50, DuplicateItem = -25299, ItemNotFound = -25300 }

    public class SecurityException : Exception
    {
        public SecurityException(SecStatusCode status) : base($"Security error {status}")
        {
        }
    }

    public class SecRecord
    {
        private readonly NSMutableDictionary attributes;

        public SecRecord() : this(new NSMutableDictionary())
        {
        }

        public SecRecord(SecKind kind) : this()
        {
            attributes.LowlevelSetObject(Runtime.Named("kSecClassGenericPassword"), Runtime.Named("kSecClass"));
        }

        internal SecRecord(NSMutableDictionary attributes)
        {
            this.attributes = attributes;
        }

        public string Service { get => Text("kSecAttrService"); set => Set("kSecAttrService", new NSString(value)); }

        public string Label { get => Text("kSecAttrLabel"); set => Set("kSecAttrLabel", new NSString(value)); }

        public NSData Generic { get => Data("kSecAttrGeneric"); set => Set("kSecAttrGeneric", value); }

        public NSData ValueData { get => Data("kSecValueData"); set => Set("kSecValueData", value); }

        /// <summary>
        /// Here the value is kept only on the object and never written into the attribute
        /// dictionary, so the keychain never receives it; in Xamarin.Mac the setter stores it as
        /// kSecAttrAccessible.
        /// </summary>
        public SecAccessible Accessible { get; set; }

        public NSDictionary ToDictionary() => attributes;

        private string Text(string key) => NSString.FromHandle(attributes.LowlevelObjectForKey(Runtime.Named(key)));

        private NSData Data(string key) => (NSData)Runtime.Get(attributes.LowlevelObjectForKey(Runtime.Named(key)));

        private void Set(string key, NSObject value) => attributes.LowlevelSetObject(value.Handle, Runtime.Named(key));
    }

    public static class SecKeyChain
    {
        private static readonly List<NSMutableDictionary> items = new List<NSMutableDictionary>();

        public static SecStatusCode Add(SecRecord record)
        {
            lock (items)
            {
                if (Find(record.ToDictionary()) != null)
                    return SecStatusCode.DuplicateItem;
                items.Add(((NSMutableDictionary)record.ToDictionary()).Copy());
                return SecStatusCode.Success;
            }
        }

        public static SecStatusCode Remove(SecRecord record)
        {
            lock (items)
                return items.Remove(Find(record.ToDictionary())) ? SecStatusCode.Success : SecStatusCode.ItemNotFound;
        }

        public static SecRecord QueryAsRecord(SecRecord query, out SecStatusCode status)
        {
            var item = Find(query.ToDictionary());
            status = item == null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
            return item == null ? null : new SecRecord(item.Copy());
        }

        /// <summary>
        /// wantPersistentReference is ignored: the result is always the class/service text this
        /// stub uses as a reference, whereas Xamarin.Mac returns the item's value data when it is
        /// false.
        /// </summary>
        public static NSData QueryAsData(SecRecord query, bool wantPersistentReference, out SecStatusCode status)
        {
            var item = Find(query.ToDictionary());
            status = item == null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
            return item == null ? null : NSData.FromString(Reference(item));
        }

        /// <summary>
        /// The item a query names: by its persistent reference when it has one, else by class and
        /// service.
        /// </summary>
        internal static NSMutableDictionary Find(NSDictionary query)
        {
            var reference = NSString.FromHandle(query.LowlevelObjectForKey(Runtime.Named("kSecValuePersistentRef")));
            lock (items)
                return items.FirstOrDefault(item => Reference(item) == (reference ?? Reference(query)));
        }

        private static string Reference(NSDictionary item)
        {
            return NSString.FromHandle(item.LowlevelObjectForKey(Runtime.Named("kSecClass"))) + "/" + NSString.FromHandle(item.LowlevelObjectForKey(Runtime.Named("kSecAttrService")));
        }
    }
}
