// Stand-in for NTwain (not served by the package registry) and for a TWAIN scanner device: which data source manager would be used.
using System;

namespace NTwain
{
    public interface IPlatformInfo
    {
        bool PreferNewDSM { get; set; }
        bool UseNewWinDSM { get; }
        bool IsWindows { get; }
    }

    public class PlatformInfo : IPlatformInfo
    {
        public static IPlatformInfo Current { get; } = new PlatformInfo();

        private PlatformInfo() { }

        public bool PreferNewDSM { get; set; } = true;
        public bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public bool UseNewWinDSM => IsWindows && PreferNewDSM;
    }
}
