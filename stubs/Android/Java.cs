// Plain stand-in for the Java and Android.OS/Runtime/Util types that the app calls.
namespace Java.Lang
{
    public class Object { }

    public class Exception : System.Exception { }
}

namespace Java.Nio
{
    public sealed class ByteOrder
    {
        public static ByteOrder LittleEndian { get; } = new ByteOrder();
    }

    public class ByteBuffer : Java.Lang.Object
    {
        /// <summary>USBHIDLink allocates its read buffer but never reads or writes it.</summary>
        public static ByteBuffer Allocate(int capacity) { return new ByteBuffer(); }

        public ByteBuffer Order(ByteOrder order) { return this; }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    public enum BuildVersionCodes { Honeycomb = 11, Kitkat = 19 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get { return BuildVersionCodes.Kitkat; } }
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Util
{
    /// <summary>Android.Util is imported by USBHIDLink; nothing in it is called.</summary>
    static class Imported { }
}
