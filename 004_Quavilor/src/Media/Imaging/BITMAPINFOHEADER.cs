using System.Runtime.InteropServices;

namespace Quavilor.Media.Imaging
{
    /// <summary>
    /// Win32 BITMAPINFOHEADER (40 bytes), the header at the start of a device-independent bitmap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }
}
