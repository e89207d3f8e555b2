/*
 * Lists sheet classification outcomes; Failed, value zero, is the default.
 */
namespace OMRConsoleReader
{
    public enum OmrClassifyKind
    {
        Failed,
        Success,
        WhiteBarcode,
        TimeMarkFailed,
        BarcodeUnreadable,
        Error
    }
}
