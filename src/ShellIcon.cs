using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BentoBox;

/// <summary>The icon the shell shows for an app id (the Start menu's Apps folder), for players
/// with no executable to take one from (packaged apps).</summary>
internal static class ShellIcon
{
    private static readonly Guid FOLDERID_AppsFolder = new("1E87508D-89C2-42F0-8A7E-645A0F50CA58");
    private const int SIIGBF_ICONONLY = 0x4;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemInKnownFolder(ref Guid folderId, uint flags, string item,
        ref Guid riid, out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(IntPtr h, int size, out DIBSECTION ds);

    [ComImport, Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(Native.SIZE size, int flags, out IntPtr hbitmap);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DIBSECTION
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public IntPtr bmBits;
        public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
        public uint bf0, bf1, bf2;
        public IntPtr dshSection;
        public uint dsOffset;
    }

    /// <summary>The app's icon at <paramref name="size"/> pixels, or null when the shell has
    /// none for that id.</summary>
    public static Bitmap? ForAumid(string aumid, int size)
    {
        var folder = FOLDERID_AppsFolder;
        var iid = typeof(IShellItemImageFactory).GUID;
        if (SHCreateItemInKnownFolder(ref folder, 0, aumid, ref iid, out var factory) != 0 || factory is null) return null;
        if (factory.GetImage(new Native.SIZE { cx = size, cy = size }, SIIGBF_ICONONLY, out var hbm) != 0 || hbm == IntPtr.Zero)
            return null;
        try
        {
            // A 32-bit section keeps its (premultiplied) alpha only when its bits are copied;
            // FromHbitmap would drop it.
            if (GetObject(hbm, Marshal.SizeOf<DIBSECTION>(), out var ds) == 0
                || ds.bmBitsPixel != 32 || ds.bmBits == IntPtr.Zero)
                return Image.FromHbitmap(hbm);
            var bmp = new Bitmap(ds.bmWidth, ds.bmHeight, PixelFormat.Format32bppPArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, ds.bmWidth, ds.bmHeight), ImageLockMode.WriteOnly, bmp.PixelFormat);
            try
            {
                var row = new byte[ds.bmWidth * 4];
                for (int y = 0; y < ds.bmHeight; y++)
                {
                    // A positive height is a bottom-up section: its first row is the image's last.
                    int from = ds.biHeight > 0 ? ds.bmHeight - 1 - y : y;
                    Marshal.Copy(ds.bmBits + from * ds.bmWidthBytes, row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }
        finally { Native.DeleteObject(hbm); }
    }
}
