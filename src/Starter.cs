/*
 * Launches the client. Main shows a splash image with version text, checks that a .NET Framework
 * of version 4.6 or later is installed, then loads NwbcCore.exe from its own folder and invokes
 * App.NwbcMain there, passing the live splash along. Splash decodes a PNG resource of the
 * executable through the WIC imports into a packed DIB, uses it as the background brush of a
 * borderless, centered window class, and paints its queued TextDrawer lines on each WM_PAINT. Any
 * failure reaching Main is logged through the trace log, or through the emergency log if that
 * throws, and the emergency log window is then shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace com.sap.nw.nwbc.starter.implementation
{
    /// <summary>
    /// Startup code.
    /// </summary>
    class NWBC
    {
        /// <summary>
        /// Marker type passed as the generic argument to the trace Footprint and Log calls in Main.
        /// </summary>
        internal class Starter : util.trace.ambit.Ambit
        {
        }

        /// <summary>
        /// Puts the main thread in a single-threaded apartment before the splash creates its COM
        /// stream and window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Named so that this thread can be told apart in trace output and debuggers.
            Thread.CurrentThread.Name = "main";

            try
            {
                // The Footprint is disposed when startup returns or throws, before either catch
                // block runs.
                using (new util.trace.Footprint<Starter>())
                {
                    // Read nwbc.exe version.
                    var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    // ProductVersion is read from the version resource of the running executable
                    // file.
                    var version = fileVersionInfo.ProductVersion;

                    // Prepare splash screen info text.
                    var versionInfo = "Version " + version;
                    var copyrightInfo = "\u00A9 2006-" + DateTime.Now.Year + " SAP SE";

                    // Dispose closes the window only while a handle is still set, so if the window
                    // was already closed, leaving this block does nothing more.
                    using (var splash = new Splash())
                    {
                        // Only combination that worked for laying the info text over the image
                        // of the startup screen.
                        splash.AddText(versionInfo, 17, false, true, 0x666666, 0xfafafa, new Splash.Rect(126, 178, 500, 250));
                        // Rect takes left, top, right, bottom, so this box spans x 126 to 500 and
                        // y 200 to 275, starting lower than the version box, which starts at y
                        // 178.
                        splash.AddText(copyrightInfo, 17, false, true, 0x666666, 0xfafafa, new Splash.Rect(126, 200, 500, 275));

                        // The texts are queued before Open so that the paint Open forces already
                        // draws them, and the window is visible while the runtime check and the
                        // core load run.
                        splash.Open();

                        // Shows a message box and throws if no suitable runtime is found, so in
                        // that case the core is never loaded.
                        CheckDotNetVersion();
                        // Blocks until the core's main method returns; the splash is disposed only
                        // after that.
                        StartNwbcCore(splash);
                    }
                }
            }
            catch (Exception e)
            {
                // Show emergency log window.
                try
                {
                    // Logging through the trace framework can itself throw, so the emergency log
                    // serves as the fallback record of the same exception.
                    util.trace.Log<Starter>.LogException(e, "Failed to execute SAP Business Client");
                }
                catch
                {
                    util.EmergencyLog.LogException(e, "Failed to execute SAP Business Client");
                }
                
                // Shown on both paths so that the user sees the failure even when the trace log is
                // unavailable.
                util.EmergencyLog.Show();
            }
            catch
            {
                // Replace native exception.
                var ex = new Exception("NATIVE EXCEPTION CAUGHT");
                // This handler receives thrown objects that are not Exception; a new Exception
                // carrying fixed text lets them take the same logging path.
                try
                {
                    util.trace.Log<Starter>.LogException(ex, "Failed to execute SAP Business Client");
                }
                catch
                {
                    util.EmergencyLog.LogException(ex, "Failed to execute SAP Business Client");
                }

                // Show log window.
                util.EmergencyLog.Show();
            }
        }

        /// <summary>
        /// Returns at the first product name of version 4.6 or later. For example, "4.6.2" and "4.8"
        /// pass and "4.5" does not. If nothing matches, it shows a message box and throws.
        /// </summary>
        static void CheckDotNetVersion()
        {
            // Runtimes listed in the registry are searched first; the first name that passes
            // returns at once, so the user-agent list is read only when no registry row matches.
            var systemTable = util.info.BasicSystemInformation.GetInstalledRuntimesFromRegistry();
            foreach (var row in systemTable)
            {
                // Each row is indexed by the ProductName column, and only that text is tested.
                var productName = row[(int)util.info.BasicSystemInformation.Columns.ProductName];
                if (IsVersion46OrLater(productName))
                {
                    return;
                }
            }

            // Second source, reached only when no registry row passed.
            systemTable = util.info.BasicSystemInformation.GetInstalledRuntimesFromUserAgent();
            foreach (var row in systemTable)
            {
                var productName = row[(int)util.info.BasicSystemInformation.Columns.ProductName];
                if (IsVersion46OrLater(productName))
                {
                    return;
                }
            }

            string message = "Microsoft .NET Framework 4.5 is not installed.\n\nPlease contact your administrator.";

            // Show the message to the user.
            util.win32.Native.MessageBox(IntPtr.Zero, message, "Fatal Error", util.win32.Native.MessageBoxOptions.MB_OK | util.win32.Native.MessageBoxOptions.MB_ICONERROR);

            // Main's catch logs this exception and shows the emergency log, after the user has
            // already dismissed the message box.
            throw new util.NwbcException(message);
        }

        /// <summary>
        /// Compares the first number with a dot in the product name, such as 4.8 in
        /// ".NET Framework 4.8.03761" or 4.0 in ".NET4.0C".
        /// </summary>
        static bool IsVersion46OrLater(string productName)
        {
            // A name without a digit-dot-digit run returns false. "10.0" passes because Version
            // compares the major part first, and "4.10" also passes because minor 10 is greater
            // than 6.
            var match = System.Text.RegularExpressions.Regex.Match(productName, @"\d+\.\d+");
            return match.Success && new Version(match.Value) >= new Version(4, 6);
        }

        /// <summary>
        /// Starts the new core process filling the variables.
        /// </summary>
        static internal void StartNwbcCore(IDisposable splash)
        {
            // Load core assembly.
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            // The core is expected next to the starter's own file, whatever the working directory
            // is.
            var directory = Path.GetDirectoryName(assemblyPath);
            var corePath = Path.Combine(directory, @"NwbcCore.exe");
            // LoadFile loads exactly this file and throws if it is missing. GetType and GetMethod
            // then return null if the class or a NwbcMain(IDisposable) overload is absent, and
            // Invoke, called with a null target so the method must be static, wraps anything the
            // core throws in a TargetInvocationException; all of these reach Main's catch.
            var assembly = Assembly.LoadFile(corePath);

            // Get type of runner.
            var appType = assembly.GetType(@"com.sap.nw.nwbc.core.implementation.App");

            // Get main method.
            var nwbcMain = appType.GetMethod(@"NwbcMain", new Type[] { typeof(IDisposable) });

            // Start core.
            nwbcMain.Invoke(null, new object[] { splash });
        }
    }

    //--------------------------------------------------

    class Splash : IDisposable
    {
        /// <summary>
        /// Resource ID of the standard arrow cursor, passed to LoadCursor with a null instance to
        /// get the system cursor.
        /// </summary>
        static readonly IntPtr IDC_ARROW = new IntPtr(32512);
        /// <summary>
        /// Nonzero only between a successful CreateWindowEx in Open and the next Close; Dispose
        /// uses it to decide whether Close is still needed.
        /// </summary>
        IntPtr _splashScreenHwnd;
        /// <summary>
        /// Text lines painted over the image on every WM_PAINT, in the order AddText queued them.
        /// </summary>
        readonly List<TextDrawer> _drawers = new List<TextDrawer>();

        /// <summary>
        /// Kept in a field so the delegate stays reachable for as long as the native window class
        /// holds the function pointer marshalled from it; otherwise the collector could reclaim it
        /// while the window still calls it.
        /// </summary>
        readonly User32.WindowProc _splashWndProc;
        /// <summary>
        /// Movable global memory is reached through GlobalLock and is the kind of block
        /// CreateStreamOnHGlobal wraps.
        /// </summary>
        const uint GMEM_MOVEABLE = 0x0002;
        /// <summary>
        /// Together with the resource type, this identifies the PNG image embedded as a native
        /// resource of the executable module.
        /// </summary>
        const int SplashScreenResourceId = 101;
        const string SplashScreenResourceType = "PNG";

        /// <summary>
        /// Started in Open and disposed in Close, so it spans the time the splash is on screen.
        /// </summary>
        util.trace.Footprint _splashOpenWatch = null;

        public Splash()
        {
            _splashWndProc = WndProc;
        }

        public void Dispose()
        {
            if (_splashScreenHwnd != IntPtr.Zero)
            {
                Close();
            }
        }

        #region Win32 Interop

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WNDCLASSEX
        {
            /// <summary>
            /// RegisterClassEx checks cbSize against the structure size, so it is taken from the
            /// marshalled size and stays correct on both 32-bit and 64-bit processes.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(WNDCLASSEX));
            public int style;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public User32.WindowProc lpfnWndProc;

            public int cbClsExtra = 0;
            public int cbWndExtra = 0;
            public IntPtr hInstance;
            public IntPtr hIcon = IntPtr.Zero;
            public IntPtr hCursor;
            public IntPtr hbrBackground = IntPtr.Zero;
            public string lpszMenuName;
            public string lpszClassName;
            public IntPtr hSmIcon = IntPtr.Zero;
        }

        #region ENUMS

        enum FontWeight
        {
            FW_DONTCARE = 0,
            FW_THIN = 100,
            FW_EXTRALIGHT = 200,
            FW_LIGHT = 300,
            FW_NORMAL = 400,
            FW_MEDIUM = 500,
            FW_SEMIBOLD = 600,
            FW_BOLD = 700,
            FW_EXTRABOLD = 800,
            FW_HEAVY = 900
        }

        enum FontQuality : byte
        {
            DEFAULT_QUALITY = 0,
            DRAFT_QUALITY = 1,
            PROOF_QUALITY = 2,
            NONANTIALIASED_QUALITY = 3,
            ANTIALIASED_QUALITY = 4,
            CLEARTYPE_QUALITY = 5,
            CLEARTYPE_NATURAL_QUALITY = 6
        }

        #endregion

        #region Win32 functions

        private class Ole32
        {
            [DllImport(Dlls.Ole32)]
            public static extern int CreateStreamOnHGlobal(IntPtr hGlobal, [MarshalAs(UnmanagedType.Bool)] bool fDeleteOnRelease, out System.Runtime.InteropServices.ComTypes.IStream ppstm);
        }

        private class Kernel32
        {
            [DllImport(Dlls.Kernel32)]
            public static extern IntPtr CopyMemory(IntPtr destination, IntPtr source, [MarshalAs(UnmanagedType.U4)] UInt32 length);
            [DllImport(Dlls.Kernel32)]
            public static extern IntPtr FindResource(IntPtr hModule, int lpName, string lpType);
            [DllImport(Dlls.Kernel32)]
            public static extern IntPtr GlobalAlloc(uint uFlags, uint dwBytes);
            [DllImport(Dlls.Kernel32)]
            public static extern IntPtr GlobalFree(IntPtr hMem);
            [DllImport(Dlls.Kernel32)]
            public static extern IntPtr GlobalLock(IntPtr hMem);
            [DllImport(Dlls.Kernel32)]
            public static extern IntPtr GlobalUnlock(IntPtr hMem);
            [DllImport(Dlls.Kernel32)]
            public static extern void ZeroMemory(IntPtr pointer, int size);
            [DllImport(Dlls.Kernel32, SetLastError = true)]
            public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);
            [DllImport(Dlls.Kernel32)]
            public static extern IntPtr LockResource(IntPtr hResData);
            [DllImport(Dlls.Kernel32, SetLastError = true)]
            public static extern UInt32 SizeofResource(IntPtr hModule, IntPtr hResInfo);
        }


        private class User32
        {
            [DllImport(Dlls.User32, CharSet = CharSet.Unicode)]
            internal static extern IntPtr CreateWindowEx(
                uint dwExStyle,
                string lpClassName,
                string lpWindowName,
                uint dwStyle,
                int x,
                int y,
                int nWidth,
                int nHeight,
                IntPtr hWndParent,
                IntPtr hMenu,
                IntPtr hInstance,
                IntPtr lpParam);

            [DllImport(Dlls.User32)]
            internal static extern bool DestroyWindow(IntPtr hWnd);

            [DllImport(Dlls.User32)]
            internal static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

            [DllImport(Dlls.User32, CharSet = CharSet.Unicode)]
            internal static extern short RegisterClassEx([In] WNDCLASSEX lpWndClass);

            [DllImport(Dlls.User32, CharSet = CharSet.Unicode)]
            internal static extern int DefWindowProc(
                IntPtr hWnd,
                int Msg,
                IntPtr wParam,
                IntPtr lParam);

            [DllImport(Dlls.User32, CharSet = CharSet.Unicode)]
            internal static extern IntPtr LoadCursor(IntPtr hInstance, IntPtr lpCursorName);

            [DllImport(Dlls.User32)]
            internal static extern int GetSystemMetrics(int nIndex);

            [DllImport(Dlls.User32)]
            internal static extern IntPtr GetDC(IntPtr hWnd);

            [DllImport(Dlls.User32)]
            internal static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

            [DllImport(Dlls.User32, CharSet = CharSet.Unicode)]
            internal static extern int DrawText(IntPtr hdc, String lpStr, int nCount, ref Rect lpRect,
                                                       int wFormat);

            /// <summary>
            /// Signature of a native window procedure; instances reach Win32 as function pointers
            /// through WNDCLASSEX.lpfnWndProc.
            /// </summary>
            internal delegate int WindowProc(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        }

        private class Gdi32
        {
            [DllImport(Dlls.Gdi32)]
            internal static extern IntPtr CreateFont(int nHeight, int nWidth, int nEscapement,
                                                  int nOrientation, int fnWeight, UInt32 fdwItalic,
                                                  UInt32 fdwUnderline, UInt32 fdwStrikeOut,
                                                  UInt32 fdwCharSet, UInt32 fdwOutputPrecision,
                                                  UInt32 fdwClipPrecision, UInt32 fdwQuality,
                                                  UInt32 fdwPitchAndFamily, string lpszFace);

            [DllImport(Dlls.Gdi32, SetLastError = true, ExactSpelling = true)]
            internal static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

            [DllImport(Dlls.Gdi32)]
            internal static extern int SetTextColor(IntPtr hdc, int crColor);
            [DllImport(Dlls.Gdi32)]
            internal static extern int SetBkColor(IntPtr hdc, int crColor);

            [DllImport(Dlls.Gdi32)]
            internal static extern bool DeleteObject(IntPtr hGdiObject);

            [DllImport(Dlls.Gdi32)]
            internal static extern IntPtr CreateDIBPatternBrush(IntPtr hPackedDIB, int wUsage);
        }
        #endregion

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct BITMAPINFOHEADER
        {
            /// <summary>
            /// Mirrors the 40-byte Win32 header that starts the packed DIB; the pixels follow
            /// directly because a 32-bit BI_RGB image has no color table.
            /// </summary>
            internal UInt32 biSize;
            internal int biWidth;
            internal int biHeight;
            internal UInt16 biPlanes;
            internal UInt16 biBitCount;
            internal UInt32 biCompression;
            internal UInt32 biSizeImage;
            internal int biXPelsPerMeter;
            internal int biYPelsPerMeter;
            internal UInt32 biClrUsed;
            internal UInt32 biClrImportant;
        }

        /// <summary>
        /// The field order left, top, right, bottom matches the Win32 RECT layout that DrawText
        /// reads.
        /// </summary>
        internal struct Rect
        {
            public int Left, Top, Right, Bottom;
            public Rect(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Bottom = bottom;
                Right = right;
            }
        }

        #endregion

        #region Text Drawers

        /// <summary>
        /// Holds one line of text and the GDI font made for it; the font is created in the
        /// constructor and deleted only by the finalizer.
        /// </summary>
        class TextDrawer
        {
            readonly string _text;
            readonly int _foreground;
            readonly int _background;
            /// <summary>
            /// Not readonly, because DrawText takes the rectangle by reference.
            /// </summary>
            Rect _bounds;
            IntPtr _hFont;

            const uint ANSI_CHARSET = 0;
            const uint OUT_DEFAULT_PRECIS = 0;
            const uint CLIP_DEFAULT_PRECIS = 0;
            const uint DEFAULT_PITCH = 0;

            const int DT_TOP = 0x00000000;
            const int DT_LEFT = 0x00000000;
            const int DT_SINGLELINE = 0x00000020;

            internal TextDrawer(string text, int height, bool bold, bool antialias, int foreground, int background, Rect bounds)
            {
                _text = text;
                _foreground = foreground;
                _background = background;
                _bounds = bounds;
                // bold chooses weight 800 instead of 400, antialias chooses ClearType instead of
                // non-antialiased output, and height goes to CreateFont unchanged.
                _hFont = CreateFont(height, (int)(bold ? FontWeight.FW_EXTRABOLD : FontWeight.FW_NORMAL),
                                    (uint)(antialias ? FontQuality.CLEARTYPE_QUALITY : FontQuality.NONANTIALIASED_QUALITY));
            }

            /// <summary>
            /// Runs once the drawer is unreachable, which happens after Close clears the list or
            /// when the whole Splash is dropped.
            /// </summary>
            ~TextDrawer()
            {
                if (_hFont != IntPtr.Zero)
                {
                    Gdi32.DeleteObject(_hFont);
                    _hFont = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Every call asks for the Arial face with default charset, precision and pitch; only
            /// height, weight and quality vary.
            /// </summary>
            static IntPtr CreateFont(int height, int weight, uint quality)
            {
                return Gdi32.CreateFont(
                    height, 0, 0, 0,
                    weight, 0, 0, 0,
                    ANSI_CHARSET, OUT_DEFAULT_PRECIS, CLIP_DEFAULT_PRECIS,
                    quality, DEFAULT_PITCH,
                    "Arial");
            }

            /// <summary>
            /// Leaves its font selected in the DC; the next drawer's SelectObject replaces it, and
            /// ReleaseDC in WndProc ends the use of the DC.
            /// </summary>
            internal void Draw(IntPtr hdc)
            {
                Gdi32.SelectObject(hdc, _hFont);
                Gdi32.SetTextColor(hdc, _foreground);
                Gdi32.SetBkColor(hdc, _background);
                // DT_TOP and DT_LEFT are zero, so passing DT_SINGLELINE alone draws one unwrapped
                // line anchored at the top-left of _bounds.
                User32.DrawText(hdc, _text, _text.Length, ref _bounds, DT_SINGLELINE);
            }
        }

        #endregion

        #region Win32 Unmanaged Methods

        /// <summary>
        /// HRESULTs with the high bit set are negative as int, so only failure codes throw, while
        /// success codes such as S_FALSE (1) pass.
        /// </summary>
        static void CheckFailure(int hr, string errorMessage)
        {
            if (hr < 0)
            {
                throw new Exception(errorMessage);
            }
        }

        /// <summary>
        /// Handle-returning calls signal failure with a null handle.
        /// </summary>
        static void CheckFailure(IntPtr hObject, string errorMessage)
        {
            if (hObject == IntPtr.Zero)
            {
                throw new Exception(errorMessage);
            }
        }

        /// <summary>
        /// Decodes the first frame of resourceStream into a packed DIB in movable global memory: a
        /// BITMAPINFOHEADER followed by 32-bit BGRA rows stored bottom-up. On success the caller
        /// owns hGlobal and has to free it, and cx and cy receive the pixel size. On failure the
        /// block is freed and the exception is rethrown; on every path the COM objects created here
        /// are released in the finally block.
        /// </summary>
        static void CreateBitmapBits(System.Runtime.InteropServices.ComTypes.IStream resourceStream,
                              out IntPtr hGlobal, out int cx, out int cy)
        {
            // The outputs are set first so that they hold zero if an early call throws.
            hGlobal = IntPtr.Zero;
            cx = cy = 0;

            // Each pointer starts at zero so that the finally block releases only the objects
            // actually created.
            IntPtr pWICImagingFactory = IntPtr.Zero;
            IntPtr pWICBitmapDecoder = IntPtr.Zero;
            IntPtr pWICBitmapFrameDecode = IntPtr.Zero;
            IntPtr pWICFormatConverter = IntPtr.Zero;
            IntPtr pWICBitmapFlipRotator = IntPtr.Zero;

            try
            {
                CheckFailure(WICCodec.CreateImagingFactory(0x0236, out pWICImagingFactory),
                             "CreateImagingFactory failed");

                // An empty vendor GUID lets WIC pick any decoder that recognizes the stream.
                Guid decoderVendor = Guid.Empty;
                CheckFailure(
                    WICImagingFactory.CreateDecoderFromStream(pWICImagingFactory, resourceStream, ref decoderVendor,
                                                              WICDecodeOptions.WICDecodeMetadataCacheOnDemand,
                                                              out pWICBitmapDecoder), "CreateDecoderFromStream failed");

                uint frameCount;
                CheckFailure(WICBitmapDecoder.GetFrameCount(pWICBitmapDecoder, out frameCount),
                             "GetFrameCount failed");

                // The body runs once, with i = 0, so only the first frame is decoded whatever
                // frameCount holds.
                for (uint i = 0; i < 1; ++i)
                {
                    CheckFailure(WICBitmapDecoder.GetFrame(pWICBitmapDecoder, i, out pWICBitmapFrameDecode),
                                 "GetFrame failed");

                    CheckFailure(
                        WICImagingFactory.CreateFormatConverter(pWICImagingFactory, out pWICFormatConverter),
                        "CreateFormatConverter failed");

                    // Copied into a local because the call takes the GUID by ref and the source
                    // field is readonly.
                    Guid format32bppBGRA = WICPixelFormatGUIDs.WICPixelFormat32bppBGRA;
                    CheckFailure(
                        WICFormatConverter.Initialize(pWICFormatConverter, pWICBitmapFrameDecode, ref format32bppBGRA,
                                                       DitherType.DitherTypeNone, IntPtr.Zero, 0,
                                                       WICPaletteType.WICPaletteTypeCustom), "Initialize failed");

                    CheckFailure(WICImagingFactory.CreateBitmapFlipRotator(pWICImagingFactory, out pWICBitmapFlipRotator),
                                 "CreateBitmapFlipRotator failed");

                    // The flip makes the top-down WIC rows come out bottom row first, which
                    // matches the positive biHeight written below, the mark of a bottom-up DIB.
                    WICBitmapFlipRotator.Initialize(pWICBitmapFlipRotator, pWICFormatConverter,
                                                    WICBitmapTransformOptions.WICBitmapTransformFlipVertical);

                    uint width, height;
                    CheckFailure(WICBitmapSource.GetSize(pWICBitmapFlipRotator, out width, out height), "GetSize failed");

                    int stride = (int)width * 4;
                    int align = Marshal.SizeOf(typeof(Int32));
                    // Each pixel takes 4 bytes, so a width of 500 gives 2000; rounding up to a
                    // multiple of 4, (2000 + 3) / 4 * 4 = 2000, leaves any multiple of 4 unchanged
                    // and keeps DIB rows 4-byte aligned.
                    stride = (stride + align - 1) / align * align;

                    // Header plus pixels: a 500 by 300 image needs 40 + 2000 * 300 = 600040 bytes.
                    int size = Marshal.SizeOf(typeof(BITMAPINFOHEADER)) + stride * (int)height;

                    hGlobal = Kernel32.GlobalAlloc(GMEM_MOVEABLE, (uint)size);
                    CheckFailure(hGlobal, "GlobalAlloc failed");

                    // GlobalLock turns the movable handle into a pointer that stays valid until
                    // GlobalUnlock.
                    IntPtr pDib = Kernel32.GlobalLock(hGlobal);
                    CheckFailure(pDib, "GlobalLock failed");

                    // Pixels start right after the header; ToInt64 keeps the addition correct for
                    // 64-bit addresses.
                    IntPtr pixelStart = (IntPtr)(pDib.ToInt64() + Marshal.SizeOf(typeof(BITMAPINFOHEADER)));

                    // Zeroing and then writing a fresh struct leaves every unlisted header field,
                    // such as resolution and color counts, at 0; false tells StructureToPtr there
                    // is no earlier content to free.
                    Kernel32.ZeroMemory(pDib, Marshal.SizeOf(typeof(BITMAPINFOHEADER)));
                    Marshal.StructureToPtr(new BITMAPINFOHEADER
                    {
                        biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER)),
                        biWidth = (int)width,
                        biHeight = (int)height,
                        biPlanes = 1,
                        biBitCount = 32,
                        biCompression = 0, // BI_RGB
                        biSizeImage = (uint)stride * height
                    },
                    pDib, false);

                    Int32Rect sourceRect;
                    sourceRect.x = sourceRect.y = 0;
                    // cx and cy are assigned here, so they hold the image size from this point on
                    // even if CopyPixels then fails.
                    sourceRect.width = cx = (int)width;
                    sourceRect.height = cy = (int)height;

                    // The buffer passed is exactly stride times height bytes, the space reserved
                    // after the header.
                    int hr = WICBitmapSource.CopyPixels(pWICBitmapFlipRotator, ref sourceRect, (uint)stride,
                                                      (uint)stride * height, pixelStart);
                    // Unlocked before hr is checked, so the block is not left locked when the
                    // exception is thrown and the catch frees it.
                    Kernel32.GlobalUnlock(hGlobal);
                    // Unlike CheckFailure, any nonzero HRESULT fails here, including success
                    // codes.
                    if (hr != 0)
                    {
                        throw new Exception("CopyPixels failed");
                    }
                }
            }
            catch
            {
                // On any failure the DIB block is freed here and the error is passed on.
                if (hGlobal != IntPtr.Zero)
                {
                    Kernel32.GlobalFree(hGlobal);
                }
                throw;
            }
            finally
            {
                // Released in reverse order of creation; ReleaseInterface also zeroes each
                // pointer.
                if (pWICBitmapFlipRotator != IntPtr.Zero)
                {
                    ReleaseInterface(ref pWICBitmapFlipRotator);
                }

                if (pWICFormatConverter != IntPtr.Zero)
                {
                    ReleaseInterface(ref pWICFormatConverter);
                }

                if (pWICBitmapFrameDecode != IntPtr.Zero)
                {
                    ReleaseInterface(ref pWICBitmapFrameDecode);
                }

                if (pWICBitmapDecoder != IntPtr.Zero)
                {
                    ReleaseInterface(ref pWICBitmapDecoder);
                }

                if (pWICImagingFactory != IntPtr.Zero)
                {
                    ReleaseInterface(ref pWICImagingFactory);
                }
            }
        }

        /// <summary>
        /// Drops one COM reference and clears the caller's variable so the same reference cannot be
        /// released twice.
        /// </summary>
        private static void ReleaseInterface(ref IntPtr pInterface)
        {
            Marshal.Release(pInterface);
            pInterface = IntPtr.Zero;
        }

        /// <summary>
        /// Copies a native resource into movable global memory and wraps that copy in a COM stream
        /// that owns it. The copy is needed because the loaded resource data is read-only and tied
        /// to the module. Returns null if the allocation fails.
        /// </summary>
        private static System.Runtime.InteropServices.ComTypes.IStream GetStreamFromResource(IntPtr hInstance, string resourceType, int resourceId)
        {
            System.Runtime.InteropServices.ComTypes.IStream stream = null;
            IntPtr hResInfo = Kernel32.FindResource(hInstance, resourceId, resourceType);
            UInt32 dwSize = Kernel32.SizeofResource(hInstance, hResInfo);
            IntPtr hResData = Kernel32.LoadResource(hInstance, hResInfo);
            hResData = Kernel32.LockResource(hResData);
            // Sized by SizeofResource, so the copy has exactly the resource's length.
            IntPtr hRes = Kernel32.GlobalAlloc(GMEM_MOVEABLE, dwSize);
            if (hRes != IntPtr.Zero)
            {
                IntPtr pRes = Kernel32.GlobalLock(hRes);
                Kernel32.CopyMemory(pRes, hResData, dwSize);
                Kernel32.GlobalUnlock(hRes);

                // Passing true means that releasing the stream frees hRes.
                Ole32.CreateStreamOnHGlobal(hRes, true, out stream);
            }

            return stream;
        }

        #endregion

        #region Public API

        public void Open()
        {
            // Starts the timing footprint that Close ends.
            this._splashOpenWatch = new util.trace.Footprint("SplashScreen shown");

            // Both the PNG resource and the window class are looked up through this module handle.
            IntPtr hInstance = Marshal.GetHINSTANCE(this.GetType().Module);

            IntPtr hDib;
            int width, height;
            System.Runtime.InteropServices.ComTypes.IStream resourceStream = GetStreamFromResource(hInstance, SplashScreenResourceType, SplashScreenResourceId);
            CreateBitmapBits(resourceStream, out hDib, out width, out height);
            // Releasing the stream also frees its global copy of the PNG, because it was created
            // with delete-on-release.
            Marshal.ReleaseComObject(resourceStream);
            // The window has exactly the image size, so one tile of this pattern brush covers it
            // as the class background. The brush keeps its own copy of the DIB, and the class
            // owns the brush.
            IntPtr hBrush = Gdi32.CreateDIBPatternBrush(hDib, 1 /* DIB_PAL_COLORS */);
            Kernel32.GlobalFree(hDib);

            WNDCLASSEX windowclass = new WNDCLASSEX();
            // CS_HREDRAW = 2, CS_VREDRAW = 1
            windowclass.style = 2 | 1 | 0x00020000 /* CS_DROPSHADOW */;
            windowclass.lpfnWndProc = this._splashWndProc;
            windowclass.cbClsExtra = 0;
            windowclass.cbWndExtra = 0;
            windowclass.hInstance = hInstance;
            windowclass.hCursor = User32.LoadCursor(IntPtr.Zero, IDC_ARROW);
            windowclass.hbrBackground = hBrush;
            windowclass.lpszClassName = "WpfSplashScreen";
            windowclass.lpszMenuName = String.Empty;

            // On a second Open in the same process, RegisterClassEx returns 0 for the already
            // registered class name, so no second window is created.
            int classAtom = User32.RegisterClassEx(windowclass);

            // Window creation sits behind a nonzero atom, so a failed registration leaves the
            // handle at zero and Dispose then skips Close.
            if (classAtom != 0)
            {
                int screenWidth = User32.GetSystemMetrics(0 /* SM_CXSCREEN */);
                int screenHeight = User32.GetSystemMetrics(1 /* SM_CYSCREEN */);
                // Centers the window: a 600-pixel-wide image on a 1920-pixel screen gets x = (1920
                // - 600) / 2 = 660.
                int x = (screenWidth - width) / 2;
                int y = (screenHeight - height) / 2;

                // WS_POPUP gives a window without frame or caption, WS_VISIBLE shows it at once,
                // and WS_EX_TOOLWINDOW keeps it off the taskbar; its size is exactly the image
                // size.
                this._splashScreenHwnd = User32.CreateWindowEx(0x00000080 /* WS_EX_TOOLWINDOW */,
                                                                 "WpfSplashScreen",
                                                                 String.Empty,
                                                                 0x80000000 /* WS_POPUP */ | 0x10000000 /* WS_VISIBLE */,
                                                                 x, y, width, height,
                                                                 IntPtr.Zero, IntPtr.Zero, hInstance, IntPtr.Zero);

                util.config.ConfigManager.Instance.ReadValue<bool>(util.config.ConfigEntry.SPLASHSCREENTRANSPARENT);
            }

            // Forces the first paint now, so the image and the text appear without waiting for a
            // message loop to dispatch WM_PAINT.
            InvalidateWindow(this._splashScreenHwnd);
        }

        static void InvalidateWindow(IntPtr hWnd)
        {
            const int RDW_INVALIDATE = 0x0001;
            const int RDW_UPDATENOW = 0x0100;
            const int RDW_FRAME = 0x0400;

            // RDW_UPDATENOW sends the WM_PAINT during this call, and RDW_FRAME includes the
            // nonclient area.
            User32.RedrawWindow(hWnd, IntPtr.Zero, IntPtr.Zero, RDW_FRAME | RDW_INVALIDATE | RDW_UPDATENOW);
        }

        //--------------------------------------------------

        public void Close()
        {
            // Close can run twice, directly and then through Dispose; each step checks and clears
            // its own state, so the second run does nothing.
            if (this._splashOpenWatch != null)
            {
                this._splashOpenWatch.Dispose();
                this._splashOpenWatch = null;
            }

            if (this._splashScreenHwnd != IntPtr.Zero)
            {
                User32.DestroyWindow(this._splashScreenHwnd);
                this._splashScreenHwnd = IntPtr.Zero;
                // Clearing the list leaves the drawers' fonts for their finalizers to delete.
                this._drawers.Clear();
            }
        }

        #endregion

        #region Message Handlers

        /// <summary>
        /// DefWindowProc runs first for every message; for WM_PAINT it validates the window and has
        /// the class brush paint the image, so text drawn afterwards lands on top of it.
        /// </summary>
        int WndProc(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam)
        {
            const int WM_PAINT = 0x000F;

            int iRetVal = User32.DefWindowProc(hWnd, Msg, wParam, lParam);

            if (Msg == WM_PAINT)
            {
                // GetDC is used instead of BeginPaint because DefWindowProc has already validated
                // the update region.
                IntPtr hdc = User32.GetDC(hWnd);
                foreach (TextDrawer textDrawer in _drawers)
                {
                    textDrawer.Draw(hdc);
                }
                User32.ReleaseDC(hWnd, hdc);
            }

            return iRetVal;
        }

        /// <summary>
        /// Only adds to the list; text queued after Open appears on the next WM_PAINT, not
        /// immediately.
        /// </summary>
        public void AddText(string text, int height, bool bold, bool antialias, int foreground, int background, Rect bounds)
        {
            _drawers.Add(new TextDrawer(text, height, bold, antialias, foreground, background, bounds));
        }

        #endregion
    }
}
