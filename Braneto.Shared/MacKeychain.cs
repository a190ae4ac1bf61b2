using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// macOS's keychain, through the Security.framework calls that store, fetch
/// and delete a thing by name.
///
/// Generic passwords, found by the NAME the application gave them (the
/// service), rather than Internet passwords, which are found by their host.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacKeychain
{
    /// <summary>Where Security.framework lives.</summary>
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private const int Ok = 0;
    private const int ItemNotFound = -25300;
    /// <summary>
    /// Public so callers can match it against a caught exception's HResult.
    /// </summary>
    public const int InteractionNotAllowed = -25308;

    [DllImport(Security)]
    private static extern int SecKeychainFindGenericPassword(nint keychains, uint serviceLength, byte[] service,
        uint accountLength, byte[]? account, out uint passwordLength, out nint password, out nint item);

    [DllImport(Security)]
    private static extern int SecKeychainAddGenericPassword(nint keychain, uint serviceLength, byte[] service,
        uint accountLength, byte[] account, uint passwordLength, byte[] password, out nint item);

    [DllImport(Security)]
    private static extern int SecKeychainItemModifyAttributesAndData(nint item, nint attributes, uint length, byte[] data);

    [DllImport(Security)]
    private static extern int SecKeychainItemDelete(nint item);

    [DllImport(Security)]
    private static extern int SecKeychainItemFreeContent(nint attributes, nint data);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);

    /// <summary>
    /// Stores a thing under its name, replacing what is there.
    /// </summary>
    public static void Store(string target, string account, string secret)
    {
        byte[] service = Encoding.UTF8.GetBytes(target);
        byte[] password = Encoding.UTF8.GetBytes(secret);
        try
        {
            nint existing = Find(service, out _);
            if (existing != nint.Zero)
            {
                // Null attributes change only the data, so an existing item keeps the account it
                // was first stored with. The account is used only when adding.
                try { Check(SecKeychainItemModifyAttributesAndData(existing, nint.Zero, (uint)password.Length, password)); }
                finally { CFRelease(existing); }
                return;
            }
            byte[] accountBytes = Encoding.UTF8.GetBytes(account);
            Check(SecKeychainAddGenericPassword(nint.Zero, (uint)service.Length, service, (uint)accountBytes.Length,
                accountBytes, (uint)password.Length, password, out nint item));
            // The new item's reference is not needed, only released.
            CFRelease(item);
        }
        finally { Array.Clear(password); }
    }

    /// <summary>
    /// A keychain thing's value, or null when nothing is stored under the name.
    ///
    /// Any other keychain status, a denied prompt included, is thrown as an
    /// InvalidOperationException whose HResult is the status.
    /// </summary>
    public static string? Lookup(string target)
    {
        nint item = Find(Encoding.UTF8.GetBytes(target), out string? secret);
        if (item != nint.Zero) CFRelease(item);
        return secret;
    }

    /// <summary>
    /// Does nothing when no item is stored under the name.
    /// </summary>
    public static void Clear(string target)
    {
        nint item = Find(Encoding.UTF8.GetBytes(target), out _);
        if (item == nint.Zero) return;
        try { Check(SecKeychainItemDelete(item)); }
        finally { CFRelease(item); }
    }

    private static nint Find(byte[] service, out string? secret)
    {
        secret = null;
        // A zero account length with null matches the first item under the service, whatever its
        // account.
        int status = SecKeychainFindGenericPassword(nint.Zero, (uint)service.Length, service,
            0, null, out uint length, out nint data, out nint item);
        // A missing item is the one status that is not an error. Every other non-zero status
        // throws.
        if (status == ItemNotFound) return nint.Zero;
        Check(status);
        // The data is the password's bytes with no terminator, so length bounds the read. It is
        // freed through Security, not CFRelease.
        try { secret = Marshal.PtrToStringUTF8(data, (int)length); }
        finally { SecKeychainItemFreeContent(nint.Zero, data); }
        // The caller owns the returned item reference and must CFRelease it. Zero means nothing is
        // stored under the service.
        return item;
    }

    private static void Check(int status)
    {
        if (status != Ok)
            throw new InvalidOperationException($"The keychain said no (error {status}).") { HResult = status };
    }
}
