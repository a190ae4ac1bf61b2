using System.Runtime.InteropServices;

namespace Braneto.Shared;

/// <summary>Windows Credential Manager's generic credentials, read by the name they were saved under.</summary>
internal static class WindowsCredentials
{
    private const int Generic = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public nint TargetName;
        public nint Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public nint TargetAlias;
        public nint UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out nint credential);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    /// <summary>The secret saved under the name (UTF-16, as the credential manager keeps text), or null.</summary>
    public static string? Read(string target)
    {
        if (!OperatingSystem.IsWindows() || !CredRead(target, Generic, 0, out var pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            return credential.CredentialBlob == 0 ? "" : Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
        }
        finally { CredFree(pointer); }
    }
}
