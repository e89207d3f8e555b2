/*
 * Applies the NTwain platform setting once per process and builds the application identity used
 * for TWAIN sessions. CreateAppId and DescribeDsm both call Ensure first, so PreferNewDSM is
 * already false before an identity is made or the state is reported.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using NTwain;
using NTwain.Data;

namespace ConnectScanner
{
    public static class TwainBootstrap
    {
        /// <summary>
        /// 0 until Ensure first runs, then 1 for the rest of the process.
        /// </summary>
        private static int _done;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        public static void Ensure()
        {
            // Exchange returns the old value, so among concurrent callers only the one that sees 0
            // goes on. A first attempt that threw is not retried.
            if (Interlocked.Exchange(ref _done, 1) == 1) return;

            try
            {
                // همیشه از DSM قدیمی استفاده می‌کنیم
                if (PlatformInfo.Current != null)
                    PlatformInfo.Current.PreferNewDSM = false;
            }
            catch
            {
            }
        }

        public static TWIdentity CreateAppId()
        {
            Ensure();

            // GetEntryAssembly returns null when the process was started from unmanaged code, so
            // the chain falls back.
            var asm = System.Reflection.Assembly.GetEntryAssembly()
                      ?? System.Reflection.Assembly.GetExecutingAssembly()
                      ?? typeof(TwainBootstrap).Assembly;

            return TWIdentity.CreateFromAssembly(DataGroups.Image, asm);

        }

        public static string DescribeDsm()
        {
            try
            {
                Ensure();
                var pi = PlatformInfo.Current;
                if (pi == null) return "PlatformInfo=null";
                return $"PreferNewDSM={pi.PreferNewDSM} | UseNewWinDSM={pi.UseNewWinDSM} | IsWindows={pi.IsWindows} | Arch={(Environment.Is64BitProcess ? "x64" : "x86")}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
