/*
 * Declares the native entry points the splash screen uses to turn an image stream into raw pixels.
 * Each class groups exports of WindowsCodecs.dll that are named after a WIC interface method with
 * a _Proxy suffix; they take the raw interface pointer as their first argument and return an
 * HRESULT. Splash.CreateBitmapBits in the starter calls them in a fixed order: create a factory,
 * create a decoder from a stream, fetch a frame, wrap it in a format converter and a flip rotator,
 * then read the size and copy the pixels. The enums and the GUID holder carry only the values
 * those calls pass.
 */
using System;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.starter.implementation
{
    /// <summary>
    /// Library file names used as DllImport targets, so that each native library is spelled in one
    /// place.
    /// </summary>
    class Dlls
    {
        internal const string User32 = "user32.dll";
        internal const string Kernel32 = "kernel32.dll";
        internal const string Ole32 = "ole32.dll";
        internal const string Gdi32 = "gdi32.dll";
        internal const string MilCore = "MilCore.dll";
        internal const string WpfGfx = "wpfgfx_v0300.dll";
        internal const string WindowsCodecs = "WindowsCodecs.dll";
    }

    //--------------------------------------------------

    class WICBitmapSource
    {
        /// <summary>
        /// Writes the pixel width and height of the source behind THIS_PTR; the splash code calls
        /// it on the flip rotator, so the size is that of the converted frame.
        /// </summary>
        [DllImport(Dlls.WindowsCodecs, EntryPoint = "IWICBitmapSource_GetSize_Proxy")]
        internal extern static int GetSize(
            IntPtr THIS_PTR,
            out UInt32 puiWidth,
            out UInt32 puiHeight);

        /// <summary>
        /// Copies the area prc from the source into pvPixels, with rows cbStride bytes apart;
        /// cbPixelsSize is the length of the buffer, which has to hold stride times height bytes.
        /// </summary>
        [DllImport(Dlls.WindowsCodecs, EntryPoint = "IWICBitmapSource_CopyPixels_Proxy")]
        internal extern static int CopyPixels(
            IntPtr THIS_PTR,
            ref Int32Rect prc,
            UInt32 cbStride,
            UInt32 cbPixelsSize,
            IntPtr pvPixels);
    }

    //--------------------------------------------------

    class WICBitmapDecoder
    {
        [DllImport(Dlls.WindowsCodecs, EntryPoint = "IWICBitmapDecoder_GetFrameCount_Proxy")]
        internal extern static int GetFrameCount(
                    IntPtr THIS_PTR,
                    out UInt32 pFrameCount);

        /// <summary>
        /// Returns a frame decoder for the zero-based index; the returned pointer carries a
        /// reference that the caller releases with Marshal.Release.
        /// </summary>
        [DllImport(Dlls.WindowsCodecs, EntryPoint = "IWICBitmapDecoder_GetFrame_Proxy")]
        internal extern static int GetFrame(
            IntPtr THIS_PTR,
            UInt32 index,
            out IntPtr ppIFrameDecode);
    }

    //--------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    struct Int32Rect
    {
        /// <summary>
        /// Sequential fields match the native WICRect layout, so CopyPixels can take this struct by
        /// reference; x and y are the top-left corner, and width and height are in pixels.
        /// </summary>
        internal int x;
        internal int y;
        internal int width;
        internal int height;
    }

    enum WICDecodeOptions
    {
        WICDecodeMetadataCacheOnDemand = 0
    }

    enum DitherType
    {
        DitherTypeNone = 0
    }

    enum WICPaletteType
    {
        WICPaletteTypeCustom = 0
    }

    enum WICBitmapTransformOptions
    {
        WICBitmapTransformFlipVertical = 0x10
    }

    class WICPixelFormatGUIDs
    {
        internal static readonly Guid WICPixelFormat32bppBGRA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    }

    //--------------------------------------------------

    class WICCodec
    {
        /// <summary>
        /// Creates the factory that every other WIC call here starts from; the caller releases the
        /// reference returned in ppIImagingFactory.
        /// </summary>
        [DllImport(Dlls.WindowsCodecs, EntryPoint = "WICCreateImagingFactory_Proxy")]
        internal extern static int CreateImagingFactory(
            UInt32 SDKVersion,
            out IntPtr ppIImagingFactory);
    }

    //--------------------------------------------------

    class WICImagingFactory
    {
        [DllImport(Dlls.WindowsCodecs, EntryPoint = "IWICImagingFactory_CreateDecoderFromStream_Proxy")]
        internal extern static int CreateDecoderFromStream(
            IntPtr THIS_PTR,
            System.Runtime.InteropServices.ComTypes.IStream pIStream,
            ref Guid pguidVendor,
            WICDecodeOptions metadataOptions,
            out IntPtr ppIDecoder);

        /// <summary>
        /// The converter is returned uninitialized and gets its source and target format through
        /// WICFormatConverter.Initialize before it can be read.
        /// </summary>
        [DllImport(Dlls.WindowsCodecs, EntryPoint = "IWICImagingFactory_CreateFormatConverter_Proxy")]
        internal extern static int CreateFormatConverter(
            IntPtr THIS_PTR,
            out IntPtr ppIFormatConverter);

        [DllImport(Dlls.WindowsCodecs, EntryPoint = "IWICImagingFactory_CreateBitmapFlipRotator_Proxy")]
        internal extern static int CreateBitmapFlipRotator(
            IntPtr THIS_PTR,
            out IntPtr ppIBitmapFlipRotator);
    }

    //--------------------------------------------------

    class WICFormatConverter
    {
        /// <summary>
        /// Wraps pISource so that reads yield pixels in dstFormat; the splash code passes no
        /// dithering, no palette and an alpha threshold of 0, using the converter only to reach
        /// 32-bit BGRA.
        /// </summary>
        [DllImport(Dlls.WindowsCodecs, EntryPoint = "IWICFormatConverter_Initialize_Proxy")]
        internal extern static int Initialize(
            IntPtr THIS_PTR,
            IntPtr pISource,
            ref Guid dstFormat,
            DitherType dither,
            IntPtr pIPalette,
            double alphaThresholdPercent,
            WICPaletteType paletteTranslate);
    }

    //--------------------------------------------------

    class WICBitmapFlipRotator
    {
        /// <summary>
        /// With WICBitmapTransformFlipVertical, the rotator returns the rows of pISource bottom row
        /// first, which is the order a bottom-up DIB expects.
        /// </summary>
        [DllImport(Dlls.WindowsCodecs, EntryPoint = "IWICBitmapFlipRotator_Initialize_Proxy")]
        internal extern static int Initialize(
            IntPtr THIS_PTR,
            IntPtr pISource,
            WICBitmapTransformOptions options);
    }
}
