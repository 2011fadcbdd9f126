using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ObjCRuntime;
using CoreFoundation;
using Foundation;

namespace ApiDefinition
{
	/// <summary>
	/// Holds the raw objc_msgSend and objc_msgSendSuper entry points, with one overload per call
	/// shape. The runtime function is not variadic from managed code, so each argument list and
	/// return type needs its own extern that matches the native method exactly.
	/// </summary>
	internal class Messaging
	{

		/// <summary>
		/// The bindings compare a subclass's assembly against this one to decide between a direct
		/// send and a send to super.
		/// </summary>
		internal static Assembly this_assembly = typeof (Messaging).Assembly;

		public Messaging ()
		{
		}



		/// <summary>
		/// Both entry points resolve from the system Objective-C runtime library.
		/// </summary>
		private const string LIBOBJC_DYLIB = "/usr/lib/libobjc.dylib";

		// IntPtr objc_msgSend (IntPtr receiever, IntPtr selector)
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public extern static /* IntPtr */ IntPtr IntPtr_objc_msgSend (/* IntPtr */ IntPtr receiever, /* IntPtr */ IntPtr selector);

		// IntPtr objc_msgSendSuper (IntPtr receiever, IntPtr selector)
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public extern static /* IntPtr */ IntPtr IntPtr_objc_msgSendSuper (/* IntPtr */ IntPtr receiever, /* IntPtr */ IntPtr selector);


		// IntPtr objc_msgSend (IntPtr receiever, IntPtr selector, IntPtr arg1)
		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSend")]
		public extern static /* IntPtr */ IntPtr IntPtr_objc_msgSend_IntPtr (/* IntPtr */ IntPtr receiever, /* IntPtr */ IntPtr selector, /* IntPtr */ IntPtr arg1);

		// IntPtr objc_msgSendSuper (IntPtr receiever, IntPtr selector, IntPtr arg1)
		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSendSuper")]
		public extern static /* IntPtr */ IntPtr IntPtr_objc_msgSendSuper_IntPtr (/* IntPtr */ IntPtr receiever, /* IntPtr */ IntPtr selector, /* IntPtr */ IntPtr arg1);

		/// <summary>
		/// The ulong return is read as a 64-bit integer result. Use it only for selectors whose
		/// native return type is a 64-bit unsigned value, or the result is read from the wrong
		/// place.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSend")]
		public extern static /* UInt64 */ ulong UInt64_objc_msgSend_IntPtr (/* IntPtr */ IntPtr receiver, /* IntPtr */ IntPtr selector, /* IntPtr */ IntPtr arg1);

		/// <summary>
		/// With msgSendSuper, the receiver must be a super structure pointer such as
		/// NSObject.SuperHandle, not a plain object handle.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSendSuper")]
		public extern static /* UInt64 */ ulong UInt64_objc_msgSendSuper_IntPtr (/* IntPtr */ IntPtr receiver, /* IntPtr */ IntPtr selector, /* IntPtr */ IntPtr arg1);

		// void objc_msgSend (IntPtr receiver, IntPtr selector, IntPtr arg1)
		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSend")]
		public extern static void void_objc_msgSend_IntPtr (/* IntPtr */ IntPtr receiver, /* IntPtr */ IntPtr selector, /* IntPtr */ IntPtr arg1);

		// void objc_msgSendSuper (IntPtr receiver, IntPtr selector, IntPtr arg1)
		[DllImport (LIBOBJC_DYLIB, EntryPoint="objc_msgSendSuper")]
		public extern static void void_objc_msgSendSuper_IntPtr (/* IntPtr */ IntPtr receiver, /* IntPtr */ IntPtr selector, /* IntPtr */ IntPtr arg1);

		// void objc_msgSend (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5)
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public extern static void void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (/* IntPtr */ IntPtr receiver, /* IntPtr */ IntPtr selector, /* IntPtr */ IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

		// void objc_msgSendSuper (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5)
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public extern static void void_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (/* IntPtr */ IntPtr receiver, /* IntPtr */ IntPtr selector, /* IntPtr */ IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

		// void objc_msgSend (IntPtr this, IntPtr selector)
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public extern static void void_objc_msgSend (/* IntPtr */ IntPtr receiver, /* IntPtr */ IntPtr selector);

		// void objc_msgSendSuper (IntPtr this, IntPtr selector)
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public extern static void void_objc_msgSendSuper (/* IntPtr */ IntPtr receiver, /* IntPtr */ IntPtr selector);
	}
}
