// Stand-in for NTwain (not served by the package registry) and for a TWAIN scanner device: the data types MivoBex uses.
using System.Reflection;

namespace NTwain.Data
{
    public enum ReturnCode { Success, Failure }
    public enum DataGroups { Image }
    public enum BoolType { False, True }
    public enum PixelType { BlackWhite, Gray, RGB }
    public enum CompressionType { None }
    public enum NoiseFilter { None, Auto }
    public enum ImageFilter { None, Auto, BandPass }
    public enum IccProfile { Embed }

    public struct TWFix32
    {
        private readonly double _value;
        private TWFix32(double value) { _value = value; }
        public static implicit operator TWFix32(double value) => new TWFix32(value);
        public static implicit operator TWFix32(int value) => new TWFix32(value);
    }

    public class TWIdentity
    {
        public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, Assembly assembly) => new TWIdentity();
    }
}
