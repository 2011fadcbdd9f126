// Stand-in for Xamarin.Mac's CoreFoundation and CoreGraphics types the project uses.
using System;
using Foundation;

namespace CoreFoundation
{
    public class CFString : NSString
    {
        public CFString(string value) : base(value)
        {
        }

        public CFString(IntPtr handle) : base(NSString.FromHandle(handle))
        {
        }
    }
}

namespace CoreGraphics
{
    /// <summary>
    /// Coordinates are double in this stub, unlike Xamarin.Mac, which uses nfloat.
    /// </summary>
    public struct CGRect
    {
        public CGRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Top => Y;

        public double Right => X + Width;

        public override string ToString() => $"{{X={X},Y={Y},Width={Width},Height={Height}}}";
    }
}
