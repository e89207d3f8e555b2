using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace OMRConsoleReader
{
    /// <summary>
    /// Under Mono on Linux, libOpenCvSharpExtern.so carries and exports its own libjpeg (version 70)
    /// while libgdiplus uses the system libjpeg (version 62): whichever is loaded first takes the
    /// other's JPEG calls, so either Cv2.ImRead/ImWrite or Bitmap load/save of JPEG files fails.
    /// Loading libgdiplus first and then OpenCV with RTLD_DEEPBIND (OpenCV binds to its own copy)
    /// lets both work. Runs once, when this assembly is first used.
    /// </summary>
    internal static class NativeLoadOrder
    {
        private const int RTLD_NOW = 2;
        private const int RTLD_DEEPBIND = 8;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [ModuleInitializer]
        internal static void Run()
        {
            // The load-order problem above only exists on Unix, so other platforms do nothing.
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            // Creating a Bitmap forces libgdiplus, with the system libjpeg, to load before OpenCV.
            new System.Drawing.Bitmap(1, 1).Dispose();
            // The path comes from the OpenCvSharp assembly's folder, so the .so must sit beside
            // that DLL.
            dlopen(Path.Combine(Path.GetDirectoryName(typeof(Mat).Assembly.Location), "libOpenCvSharpExtern.so"), RTLD_NOW | RTLD_DEEPBIND);
        }
    }
}
