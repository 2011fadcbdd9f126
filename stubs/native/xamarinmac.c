/* Stand-in for /usr/lib/libobjc.dylib and the Security and CoreFoundation frameworks: each entry
   point hands its arguments on to the managed Xamarin.Mac stand-in, which fills the p_ pointers. */
#include <stdint.h>

typedef uintptr_t U;

#define ENTRY(f) U (*p_##f)(U, U, U, U, U, U, U); \
    U f(U a, U b, U c, U d, U e, U g, U h) { return p_##f(a, b, c, d, e, g, h); }

ENTRY(objc_msgSend)
ENTRY(objc_msgSendSuper)
ENTRY(CFRelease)
ENTRY(SecTrustedApplicationCreateFromPath)
ENTRY(SecAccessCreate)
ENTRY(SecKeychainItemCopyAccess)
ENTRY(SecAccessCopyACLList)
ENTRY(SecACLCopyContents)
ENTRY(SecItemCopyMatching)
ENTRY(SecTrustedApplicationCopyData)
ENTRY(SecKeychainItemCopyFromPersistentReference)
