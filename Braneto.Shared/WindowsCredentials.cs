using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Braneto.Shared;

/// <summary>Windows Credential Manager's generic credentials, read, written and deleted by the name they are saved under.</summary>
internal static class WindowsCredentials
{
    private const int Generic = 1;
    private const int LocalMachine = 2;
    private const int NotFound = 1168;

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

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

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

    /// <summary>Saves the secret under the name for this user on this computer, replacing one already there;
    /// a refusal throws Win32Exception.</summary>
    public static void Write(string target, string user, string secret, string comment)
    {
        var credential = new Credential
        {
            Type = Generic,
            TargetName = Marshal.StringToHGlobalUni(target),
            Comment = Marshal.StringToHGlobalUni(comment),
            CredentialBlobSize = secret.Length * 2,
            CredentialBlob = Marshal.StringToHGlobalUni(secret),
            Persist = LocalMachine,
            UserName = Marshal.StringToHGlobalUni(user),
        };
        try
        {
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        finally
        {
            Marshal.FreeHGlobal(credential.TargetName);
            Marshal.FreeHGlobal(credential.Comment);
            Marshal.ZeroFreeGlobalAllocUnicode(credential.CredentialBlob);
            Marshal.FreeHGlobal(credential.UserName);
        }
    }

    /// <summary>Deletes the credential saved under the name; one that isn't there is no failure.</summary>
    public static void Delete(string target)
    {
        if (!CredDelete(target, Generic, 0) && Marshal.GetLastPInvokeError() is var error and not NotFound)
            throw new Win32Exception(error);
    }
}
