// Stand-in for NTwain (not served by the package registry) and for a TWAIN scanner device: the source's capabilities.
using System;
using System.IO;
using NTwain.Data;

namespace NTwain
{
    public interface ICapWrapper<T>
    {
        bool CanSet { get; }
        T GetCurrent();
        ReturnCode SetValue(T value);
    }

    internal sealed class CapWrapper<T> : ICapWrapper<T>
    {
        private readonly Func<T> _read;
        private T _value;

        public CapWrapper(T value) { _value = value; CanSet = true; }
        public CapWrapper(Func<T> read) { _read = read; }

        public bool CanSet { get; }
        public T GetCurrent() => _read != null ? _read() : _value;

        public ReturnCode SetValue(T value)
        {
            // SetValue only stores the value, with no range check and no call to a driver. Apart
            // from CapFeederEnabled and CapXferCount, which FeedSheets reads, a stored value
            // changes nothing about the pages, whereas a real source applies its settings to the
            // scan.
            if (!CanSet) return ReturnCode.Failure;
            _value = value;
            return ReturnCode.Success;
        }
    }

    /// <summary>Fresh defaults each time the source is opened, as a driver does.</summary>
    public sealed class Capabilities
    {
        internal Capabilities(DataSource source)
        {
            CapDeviceOnline = new CapWrapper<BoolType>(() => Directory.Exists(source.FeedFolder) ? BoolType.True : BoolType.False);
            CapFeederLoaded = new CapWrapper<BoolType>(() => source.NextSheet() != null ? BoolType.True : BoolType.False);
        }

        public ICapWrapper<BoolType> CapDeviceOnline { get; }
        public ICapWrapper<BoolType> CapFeederLoaded { get; }
        public ICapWrapper<BoolType> CapFeederEnabled { get; } = new CapWrapper<BoolType>(BoolType.True);
        public ICapWrapper<BoolType> CapAutoScan { get; } = new CapWrapper<BoolType>(BoolType.False);
        public ICapWrapper<BoolType> CapAutoFeed { get; } = new CapWrapper<BoolType>(BoolType.True);
        public ICapWrapper<BoolType> CapDuplexEnabled { get; } = new CapWrapper<BoolType>(BoolType.False);
        public ICapWrapper<int> CapXferCount { get; } = new CapWrapper<int>(-1);
        public ICapWrapper<TWFix32> ICapXResolution { get; } = new CapWrapper<TWFix32>(200);
        public ICapWrapper<TWFix32> ICapYResolution { get; } = new CapWrapper<TWFix32>(200);
        public ICapWrapper<PixelType> ICapPixelType { get; } = new CapWrapper<PixelType>(PixelType.RGB);
        public ICapWrapper<int> ICapBitDepth { get; } = new CapWrapper<int>(24);
        public ICapWrapper<CompressionType> ICapCompression { get; } = new CapWrapper<CompressionType>(CompressionType.None);
        public ICapWrapper<BoolType> ICapAutoBright { get; } = new CapWrapper<BoolType>(BoolType.False);
        public ICapWrapper<BoolType> ICapAutomaticDeskew { get; } = new CapWrapper<BoolType>(BoolType.False);
        public ICapWrapper<BoolType> ICapAutomaticBorderDetection { get; } = new CapWrapper<BoolType>(BoolType.False);
        public ICapWrapper<BoolType> ICapAutomaticRotate { get; } = new CapWrapper<BoolType>(BoolType.False);
        public ICapWrapper<BoolType> ICapAutomaticColorEnabled { get; } = new CapWrapper<BoolType>(BoolType.False);
        public ICapWrapper<BoolType> ICapColorManagementEnabled { get; } = new CapWrapper<BoolType>(BoolType.False);
        public ICapWrapper<NoiseFilter> ICapNoiseFilter { get; } = new CapWrapper<NoiseFilter>(NoiseFilter.None);
        public ICapWrapper<ImageFilter> ICapImageFilter { get; } = new CapWrapper<ImageFilter>(ImageFilter.None);
        public ICapWrapper<IccProfile> ICapICCProfile { get; } = new CapWrapper<IccProfile>(IccProfile.Embed);
        public ICapWrapper<TWFix32> ICapHighlight { get; } = new CapWrapper<TWFix32>(255);
        public ICapWrapper<TWFix32> ICapShadow { get; } = new CapWrapper<TWFix32>(0);
        public ICapWrapper<TWFix32> ICapBrightness { get; } = new CapWrapper<TWFix32>(0);
        public ICapWrapper<TWFix32> ICapContrast { get; } = new CapWrapper<TWFix32>(0);
        public ICapWrapper<TWFix32> ICapGamma { get; } = new CapWrapper<TWFix32>(2.2);
    }
}
