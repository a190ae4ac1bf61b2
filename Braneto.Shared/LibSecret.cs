using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Braneto.Shared;

/// <summary>
/// The Linux keyring (the Secret Service) through libsecret: a password found by the name Braneto
/// stored it under, in Braneto's own schema.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class LibSecret
{
    private const string Library = "libsecret-1.so.0";
    private const string Glib = "libglib-2.0.so.0";
    public const string Schema = "org.braneto.Credential";
    public const string Attribute = "target";

    // SecretSchema: a name, flags, then 32 attributes of a name and a type, then reserved room.
    private const int SchemaSize = 640;
    private const int FirstAttribute = 16;

    [DllImport(Library)]
    private static extern nint secret_password_lookupv_sync(nint schema, nint attributes, nint cancellable, out nint error);

    [DllImport(Library)]
    private static extern void secret_password_free(nint password);

    [DllImport(Library)]
    private static extern int secret_password_storev_sync(nint schema, nint attributes, nint collection, nint label, nint password, nint cancellable, out nint error);

    [DllImport(Library)]
    private static extern int secret_password_clearv_sync(nint schema, nint attributes, nint cancellable, out nint error);

    [DllImport(Glib)]
    private static extern nint g_hash_table_new(nint hash, nint equal);

    [DllImport(Glib)]
    private static extern void g_hash_table_insert(nint table, nint key, nint value);

    [DllImport(Glib)]
    private static extern void g_hash_table_unref(nint table);

    [DllImport(Glib)]
    private static extern void g_error_free(nint error);

    /// <summary>Whether libsecret is on this computer at all.</summary>
    public static bool IsInstalled => NativeLibrary.TryLoad(Library, out _);

    /// <summary>The secret stored under the name, or null; a keyring that fails throws InvalidOperationException.</summary>
    public static string? Lookup(string target) =>
        WithAttributes(target, (schema, table) =>
        {
            var password = secret_password_lookupv_sync(schema, table, 0, out var error);
            Check(error, "The keyring couldn't be read.");
            if (password == 0) return null;
            try { return Marshal.PtrToStringUTF8(password); }
            finally { secret_password_free(password); }
        });

    /// <summary>Stores the secret under the name, shown as <paramref name="label"/>, in the default collection, replacing one there; a keyring that fails throws InvalidOperationException.</summary>
    public static void Store(string target, string label, string secret)
    {
        var text = Marshal.StringToCoTaskMemUTF8(label);
        var password = Marshal.StringToCoTaskMemUTF8(secret);
        try
        {
            WithAttributes(target, (schema, table) =>
            {
                var stored = secret_password_storev_sync(schema, table, 0, text, password, 0, out var error);
                Check(error, "The keyring couldn't be written.");
                return stored;
            });
        }
        finally
        {
            Marshal.FreeCoTaskMem(text);
            Marshal.ZeroFreeCoTaskMemUTF8(password);
        }
    }

    /// <summary>Removes the secret stored under the name, where there is one; a keyring that fails throws InvalidOperationException.</summary>
    public static void Clear(string target) =>
        WithAttributes(target, (schema, table) =>
        {
            var cleared = secret_password_clearv_sync(schema, table, 0, out var error);
            Check(error, "The keyring couldn't be changed.");
            return cleared;
        });

    /// <summary>Calls libsecret with Braneto's schema and a table of the one attribute that names the secret.</summary>
    private static unsafe T WithAttributes<T>(string target, Func<nint, nint, T> call)
    {
        var glib = NativeLibrary.Load(Glib);
        var schema = Marshal.AllocHGlobal(SchemaSize);
        var name = Marshal.StringToCoTaskMemUTF8(Schema);
        var attribute = Marshal.StringToCoTaskMemUTF8(Attribute);
        var value = Marshal.StringToCoTaskMemUTF8(target);
        var table = g_hash_table_new(NativeLibrary.GetExport(glib, "g_str_hash"), NativeLibrary.GetExport(glib, "g_str_equal"));
        try
        {
            new Span<byte>((void*)schema, SchemaSize).Clear();
            Marshal.WriteIntPtr(schema, name);
            Marshal.WriteIntPtr(schema, FirstAttribute, attribute);
            g_hash_table_insert(table, attribute, value);
            return call(schema, table);
        }
        finally
        {
            g_hash_table_unref(table);
            Marshal.FreeHGlobal(schema);
            Marshal.FreeCoTaskMem(name);
            Marshal.FreeCoTaskMem(attribute);
            Marshal.FreeCoTaskMem(value);
        }
    }

    private static void Check(nint error, string message)
    {
        if (error == 0) return;
        g_error_free(error);
        throw new InvalidOperationException(message);
    }
}
