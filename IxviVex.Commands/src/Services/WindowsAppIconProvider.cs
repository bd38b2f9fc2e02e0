using System.Runtime.InteropServices;

namespace IxviVex.Commands.Services
{
    public static class WindowsAppIconProvider
    {
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_LARGEICON = 0x0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public nint hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint hIcon);

        /// <summary>
        /// The icon the shell shows for the file (for a shortcut, its target's icon), or null when
        /// the file is missing or the shell gives none; the row then shows the name's initial.
        /// </summary>
        public static System.Windows.Media.ImageSource? GetIcon(string path)
        {
            try
            {
                var info = new SHFILEINFO();
                if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON) == 0
                    || info.hIcon == 0)
                    return null;
                try
                {
                    var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        info.hIcon,
                        System.Windows.Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    // Frozen so the list can use it from any thread.
                    image.Freeze();
                    return image;
                }
                finally
                {
                    // The bitmap holds its own copy of the pixels, so the shell's handle is freed here.
                    DestroyIcon(info.hIcon);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
