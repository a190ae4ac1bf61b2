using System.Runtime.InteropServices;
using System.Text;
namespace Braneto.Desktop;

/// <summary>Secrets kept as generic passwords in the default macOS keychain, through the native
/// Security framework functions.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class MacKeychain
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = @"/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const int Ok = 0;
    private const int ItemNotFound = -25300;
    public const int InteractionNotAllowed = -25308;

    /// <param name="keychains">NULL, the default keychain</param>
    [DllImport(Security)]
    private static extern int SecKeychainFindGenericPassword(nint keychains, uint serviceLength, byte[] service, uint accountLength, byte[] account, out uint passwordLength, out nint password, out nint item);

    /// <param name="keychain">NULL, the default keychain</param>
    [DllImport(Security)]
    private static extern int SecKeychainAddGenericPassword(nint keychain, uint serviceLength, byte[] service, uint accountLength, byte[] account, uint passwordLength, byte[] password, out nint item);

    /// <param name="attributes">NULL, only the data is replaced</param>
    [DllImport(Security)]
    private static extern int SecKeychainItemModifyAttributesAndData(nint item, nint attributes, uint length, byte[] data);

    [DllImport(Security)]
    private static extern int SecKeychainItemDelete(nint item);

    [DllImport(Security)]
    private static extern int SecKeychainItemFreeContent(nint attributes, nint data);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);

    /// <summary>Replaces the secret in place when an item is already stored under the target,
    /// else adds one with <c>account</c> as its account.</summary>
    public static void Store(string target, string account, string secret)
    {
        // Only the secret's bytes are wiped afterwards; the service name isn't secret and is left
        // as is.
        byte[] service = Encoding.UTF8.GetBytes(target), data = Encoding.UTF8.GetBytes(secret);
        try
        {
            // The secret that Find reads is thrown away here; only the item reference is needed to
            // replace the data.
            nint found = Find(service, out _);
            if (found != 0)
            {
                try
                {
                    // A null attribute list changes only the data, so an existing item keeps its
                    // own account and the account argument is ignored.
                    Check(SecKeychainItemModifyAttributesAndData(found, 0, (uint)data.Length, data));
                    return;
                }
                finally
                {
                    // Find hands over a reference the caller owns, so it is released whether the
                    // modify succeeds or throws.
                    CFRelease(found);
                }
            }
            byte[] user = Encoding.UTF8.GetBytes(account);
            Check(SecKeychainAddGenericPassword(0, (uint)service.Length, service, (uint)user.Length, user, (uint)data.Length, data, out nint added));
            CFRelease(added);
        }
        finally
        {
            // Wiped in every case, including when Check throws, so the plaintext bytes don't stay
            // in the managed heap.
            Array.Clear(data);
        }
    }

    /// <returns>The saved secret, or <c>null</c> when nothing is stored under the target</returns>
    public static string? Lookup(string target)
    {
        nint found = Find(Encoding.UTF8.GetBytes(target), out string? secret);
        if (found != 0)
        {
            CFRelease(found);
        }
        return secret;
    }

    /// <summary>Removes the item; nothing to delete isn't a failure.</summary>
    public static void Clear(string target)
    {
        nint found = Find(Encoding.UTF8.GetBytes(target), out _);
        if (found == 0)
        {
            return;
        }
        try
        {
            Check(SecKeychainItemDelete(found));
        }
        finally
        {
            CFRelease(found);
        }
    }

    /// <returns>The reference the caller must <c>CFRelease</c>, <c>0</c> for no item</returns>
    private static nint Find(byte[] service, out string? secret)
    {
        secret = null;
        // With no account given, an item is matched by service alone, so whatever account it was
        // stored under is found.
        int status = SecKeychainFindGenericPassword(0, (uint)service.Length, service, 0, null, out uint length, out nint value, out nint item);
        if (status == ItemNotFound)
        {
            return 0;
        }
        // Every status other than not-found throws, InteractionNotAllowed included, and the code
        // travels in HResult.
        Check(status);
        try
        {
            // The data is read by its length, not up to a NUL.
            secret = Marshal.PtrToStringUTF8(value, (int)length);
        }
        finally
        {
            // The buffer belongs to the Security framework, so it is freed there and not by
            // Marshal.
            SecKeychainItemFreeContent(0, value);
        }
        return item;
    }

    private static void Check(int status)
    {
        if (status != Ok)
        {
            throw new InvalidOperationException($"The keychain said no (error {status}).") { HResult = status };
        }
    }
}
