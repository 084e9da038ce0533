using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Odak.Preview;

/// <summary>
/// Small icons and type names of file extensions, from Windows' shell (SHGetFileInfo with
/// SHGFI_USEFILEATTRIBUTES, so the file itself is never touched). Results are cached per extension;
/// icons are frozen so they can be fetched on a worker thread and shown on the UI thread.
/// </summary>
public static class ShellIconHelper
{
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_TYPENAME = 0x400;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;

    private static readonly ConcurrentDictionary<string, ImageSource?> Icons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> TypeNames = new(StringComparer.OrdinalIgnoreCase);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private static string Probe(string ext) => "file" + (string.IsNullOrEmpty(ext) ? "" : ext);

    public static ImageSource? GetFileIcon(string ext) => Icons.GetOrAdd(ext ?? "", e =>
    {
        var info = new SHFILEINFO();
        SHGetFileInfo(Probe(e), FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(),
            SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);
        if (info.hIcon == IntPtr.Zero) return null;
        try
        {
            BitmapSource icon = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            icon.Freeze();
            return icon;
        }
        finally { DestroyIcon(info.hIcon); }
    });

    /// <summary>The shell's type name ("PDF Document"); the extension itself when the shell has none.</summary>
    public static string GetFileTypeName(string ext) => TypeNames.GetOrAdd(ext ?? "", e =>
    {
        var info = new SHFILEINFO();
        SHGetFileInfo(Probe(e), FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(),
            SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES);
        return string.IsNullOrWhiteSpace(info.szTypeName) ? e : info.szTypeName;
    });
}
