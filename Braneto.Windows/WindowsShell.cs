using System.Runtime.InteropServices;

namespace Braneto.Desktop;

/// <summary>What Explorer does with files that .NET has no call for, raw shell32: the Recycle Bin and the
/// Downloads folder wherever the user has moved it.</summary>
internal static class WindowsShell
{
    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;
    private static readonly Guid FOLDERID_Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>Moves a file or a folder to the Recycle Bin, without asking and without Explorer's own dialogs;
    /// a failure throws IOException.</summary>
    public static void Recycle(string path)
    {
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = Path.GetFullPath(path) + '\0',  // a list, ended by a second NUL
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };
        var error = SHFileOperation(ref operation);
        if (error != 0 || operation.fAnyOperationsAborted)
            throw new IOException($"Couldn't move {Path.GetFileName(path)} to the Recycle Bin (error {error}).");
    }

    /// <summary>The user's Downloads folder; the one in the profile when Windows can't say.</summary>
    public static string Downloads
    {
        get
        {
            // The path is the caller's to free, even when the call fails.
            var error = SHGetKnownFolderPath(FOLDERID_Downloads, 0, 0, out var path);
            try
            {
                return error == 0
                    ? Marshal.PtrToStringUni(path)!
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
            finally
            {
                Marshal.FreeCoTaskMem(path);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid folder, uint flags, nint token, out nint path);
}
