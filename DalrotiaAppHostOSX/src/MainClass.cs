/*
 * Entry point: initializes AppKit, then runs the application event loop.
 */
using AppKit;
using Foundation;

namespace Dalrotia.AppHost.OSX
{
	static class MainClass
	{
		static void Main (string[] args)
		{
            NSApplication.Init ();
			NSApplication.Main (args);
		}
	}
}
