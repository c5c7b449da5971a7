// Stand-in for the rest of Mono.Android that the app calls (not Android's code): OS, Runtime,
// Util, Graphics, Text and Java's File, BitSet and RuntimeException; an empty class for each
// namespace that the app imports and does not use.
using System;
using System.Collections.Generic;
using Android.Content.Res;
using Stubs;

namespace Android.OS
{
    /// <summary>
    /// Empty here; Android's Bundle stores keyed values.
    /// </summary>
    public class Bundle { }

    public enum BuildVersionCodes { P = 28 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at P (28) here, while Android reports the running device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Util
{
    public enum ComplexUnitType { Px = 0 }

    public enum DisplayMetricsDensity { Medium = 160 }

    /// <summary>A 1080 x 1920 screen at 480 dpi.</summary>
    public class DisplayMetrics
    {
        public int WidthPixels => 1080;
        public int HeightPixels => 1920;
        public float Xdpi => 480;
        public float Ydpi => 480;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) { Argb = argb; }
        public Color(int r, int g, int b) : this(unchecked((int)0xFF000000) | r << 16 | g << 8 | b) { }
        public int Argb { get; }
        public static Color White => new Color(-1);
        public static Color Black => new Color(255 << 24);
        public static Color Transparent => new Color(0);
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1 }

    public class Typeface
    {
        /// <summary>Opens Assets/PATH; a missing one throws, as on Android.</summary>
        public static Typeface CreateFromAsset(AssetManager mgr, string path) =>
            System.IO.File.Exists(System.IO.Path.Combine(Host.Current.AppDir, "Assets", path)) ? new Typeface() : throw new Java.Lang.RuntimeException("Font asset not found " + path);
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable { }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { ClassText = 1, TextVariationPassword = 128, TextVariationVisiblePassword = 144 }

    public class TextChangedEventArgs : EventArgs { }
}

namespace Java.IO
{
    public class File
    {
        readonly string path;
        public File(string path) { this.path = path; }
        public override string ToString() => path;
    }
}

namespace Java.Lang
{
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }
}

namespace Java.Util
{
    public class BitSet
    {
        readonly HashSet<int> bits = new HashSet<int>();
        public void Set(int bitIndex) => bits.Add(bitIndex);
    }
}

// Imported by the app, nothing in them used.
namespace Android.Animation { public class ValueAnimator { } }
namespace Android.Database { public class DatabaseUtils { } }
namespace Android.Locations { public class Geocoder { } }
namespace Android.Text.Method { public class PasswordTransformationMethod { } }
namespace Android.Support.V4.App { public class ActivityCompat { } }
namespace Android.Support.V4.Content { public class ContextCompat { } }
namespace Java.Interop { public static class JavaObjectExtensions { } }
