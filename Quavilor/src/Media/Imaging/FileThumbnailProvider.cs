/*
 * Turns a file path into a managed Bitmap of its shell thumbnail or icon. GetThumbnail asks the
 * shell for an item at the path, asks that item through GetImage for a native bitmap handle of the
 * requested size, copies the handle into a Bitmap and then frees the handle. For 32-bit results
 * the pixels are scanned for partial transparency, and only then is an ARGB copy returned in place
 * of the plain copy. The nested structs, enums and COM interfaces declare the native layouts and
 * signatures these calls marshal through.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Quavilor.Media.Imaging
{
    /// <summary>
    /// Pack = 2 keeps the fields back to back with no padding after the two-byte type field, so the
    /// struct is 14 bytes: 2 + 4 + 2 + 2 + 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct BITMAPFILEHEADER
    {
        public static readonly short BM = 0x4d42; // BM
        public short bfType;
        public int bfSize;
        public short bfReserved1;
        public short bfReserved2;
        public int bfOffsetBits;
    }

    public class FileThumbnailProvider
    {
        private const string IShellItem2Guid = "7E9FB0D3-919F-4307-AB2E-9B1860310C93";

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            IntPtr pbc,
            ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// The caller owns and must dispose the returned Bitmap; shell failures surface as
        /// exceptions thrown from GetHBitmap.
        /// </summary>
        public static Bitmap GetThumbnail(string filePath, int width, int height, FileThumbnailOption option)
        {
            IntPtr hBitmap = GetHBitmap(filePath, width, height, option);

            try
            {
                return GetBitmapFromHBitmap(hBitmap);
            }
            finally
            {
                // Image.FromHbitmap leaves the GDI handle with the caller, so it is deleted here
                // whether or not the conversion succeeded.
                DeleteObject(hBitmap);
            }
        }

        private static IntPtr GetHBitmap(string filePath, int width, int height, FileThumbnailOption option)
        {
            IShellItem shellItem;
            Guid guid = new Guid(IShellItem2Guid);
            // The riid GUID decides which interface the new object is asked for. A nonzero HRESULT
            // means no item was created, and it is turned into the matching .NET exception.
            int hr = SHCreateItemFromParsingName(filePath, IntPtr.Zero, ref guid, out shellItem);

            if (hr != 0)
            {
                throw Marshal.GetExceptionForHR(hr);
            }

            IntPtr hBitmap;
            NativeSize nativeSize = new NativeSize();
            nativeSize.Width = width;
            nativeSize.Height = height;
            // GetImage is declared with PreserveSig, so a failure comes back as the returned
            // HResult instead of an exception. The cast makes the runtime query the same COM
            // object for the factory interface.
            var result = ((IShellItemImageFactory)shellItem).GetImage(nativeSize, option, out hBitmap);
            // Released before the result is checked, so the shell item is let go on both the
            // success and the failure path.
            Marshal.ReleaseComObject(shellItem);

            if (result == HResult.Ok)
            {
                return hBitmap;
            }
            else
            {
                throw Marshal.GetExceptionForHR((int)result);
            }
        }

        private static Bitmap GetBitmapFromHBitmap(IntPtr nativeHBitmap)
        {
            Bitmap bmp = Image.FromHbitmap(nativeHBitmap);

            if (Image.GetPixelFormatSize(bmp.PixelFormat) < 32)
            {
                return bmp;
            }
            else
            {
                return CreateAlphaBitmap(bmp, PixelFormat.Format32bppArgb);
            }
        }

        /// <summary>
        /// Reads each source pixel as a 32-bit value straight from locked memory, which fits only
        /// because the caller sends nothing below 32 bits per pixel. Returns one of the two bitmaps
        /// and disposes the other, so the caller owns the result.
        /// </summary>
        private static Bitmap CreateAlphaBitmap(Bitmap sourceBitmap, PixelFormat targetPixelFormat)
        {
            Bitmap resultBitmap = new Bitmap(sourceBitmap.Width, sourceBitmap.Height, targetPixelFormat);
            BitmapData sourceData = sourceBitmap.LockBits(new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height), ImageLockMode.ReadOnly, sourceBitmap.PixelFormat);

            bool hasAlpha = false;
            try
            {
                for (int y = 0; y <= sourceData.Height - 1; y++)
                {
                    for (int x = 0; x <= sourceData.Width - 1; x++)
                    {
                        // Each row starts at Stride * y and each pixel is four bytes on. The
                        // little-endian int has the alpha byte on top: memory bytes 0x10, 0x20,
                        // 0x30, 0x80 read as 0x80302010, giving A 128, R 0x30, G 0x20, B 0x10.
                        Color pixel = Color.FromArgb(Marshal.ReadInt32(sourceData.Scan0, (sourceData.Stride * y) + (4 * x)));

                        // Once one partly transparent pixel is found the flag stays set, but the
                        // loop runs on to copy every pixel.
                        hasAlpha = hasAlpha || IsAlphaBitmap(pixel);

                        resultBitmap.SetPixel(x, y, pixel);
                    }
                }
            }
            finally
            {
                sourceBitmap.UnlockBits(sourceData);
            }

            // If every pixel is fully opaque or fully transparent, the original bitmap is kept;
            // only partial alpha keeps the ARGB copy.
            if (hasAlpha)
            {
                sourceBitmap.Dispose();

                return resultBitmap;
            }
            else
            {
                resultBitmap.Dispose();

                return sourceBitmap;
            }
        }

        /// <summary>
        /// Only strictly partial alpha counts: A of 0 or 255 gives false, A of 128 gives true.
        /// </summary>
        private static bool IsAlphaBitmap(Color color)
        {
            return color.A > 0 && color.A < 255;
        }

        public struct RGBQUAD
        {
            public byte rgbBlue;
            public byte rgbGreen;
            public byte rgbRed;
            public byte rgbReserved;
        }

        internal enum SIGDN : uint
        {
            NORMALDISPLAY = 0,
            PARENTRELATIVEPARSING = 0x80018001,
            PARENTRELATIVEFORADDRESSBAR = 0x8001c001,
            DESKTOPABSOLUTEPARSING = 0x80028000,
            PARENTRELATIVEEDITING = 0x80031001,
            DESKTOPABSOLUTEEDITING = 0x8004c000,
            FILESYSPATH = 0x80058000,
            URL = 0x80068000
        }

        internal struct NativeSize
        {
            private int width;
            private int height;

            public int Width
            {
                set { this.width = value; }
            }

            public int Height
            {
                set { this.height = value; }
            }
        }

        /// <summary>
        /// The values match the int HRESULT that GetImage returns. GetHBitmap tests only for Ok and
        /// casts any other value back to int for the exception.
        /// </summary>
        internal enum HResult
        {
            Ok = 0x0000,
            False = 0x0001,
            InvalidArguments = unchecked((int)0x80070057),
            OutOfMemory = unchecked((int)0x8007000E),
            NoInterface = unchecked((int)0x80004002),
            Fail = unchecked((int)0x80004005),
            ElementNotFound = unchecked((int)0x80070490),
            TypeElementNotFound = unchecked((int)0x8002802B),
            NoObject = unchecked((int)0x800401E5),
            Win32ErrorCanceled = 1223,
            Canceled = unchecked((int)0x800704C7),
            ResourceInUse = unchecked((int)0x800700AA),
            AccessDenied = unchecked((int)0x80030005)
        }

        [ComImportAttribute()]
        [GuidAttribute("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IShellItemImageFactory
        {
            [PreserveSig]
            HResult GetImage(
                [In, MarshalAs(UnmanagedType.Struct)] NativeSize size,
                [In] FileThumbnailOption flags,
                out IntPtr phbm);
        }

        /// <summary>
        /// Methods of an IUnknown-based COM import must appear in vtable order, so none may be
        /// removed or reordered.
        /// </summary>
        [ComImportAttribute()]
        [GuidAttribute("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IShellItem
        {
            void BindToHandler(IntPtr pbc,
                [MarshalAs(UnmanagedType.LPStruct)]Guid bhid,
                [MarshalAs(UnmanagedType.LPStruct)]Guid riid,
                out IntPtr ppv);

            void GetParent(out IShellItem ppsi);

            void GetDisplayName(SIGDN sigdnName, out IntPtr ppszName);

            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);

            void Compare(IShellItem psi, uint hint, out int piOrder);
        }
    }
}
