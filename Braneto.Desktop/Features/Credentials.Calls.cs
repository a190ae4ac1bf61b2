using System.ComponentModel;

namespace Braneto.Desktop.Features;

internal sealed partial class Credentials
{
    /// <summary>Asks the store a yes-or-no question; a store that fails to answer (locked, refused, not installed) answers no.</summary>
    public bool Read(Func<bool> question)
    {
        try
        {
            return question();
        }
        catch (Exception e) when (IsStoreFailure(e))
        {
            return false;
        }
    }

    /// <summary>Saves or deletes through the store; a refusal goes to <paramref name="refused"/> in the store's own words.</summary>
    public void Change(Action change, Action<string> refused)
    {
        try
        {
            change();
        }
        catch (Exception e) when (IsStoreFailure(e))
        {
            refused(e.Message);
        }
    }

    /// <summary>
    /// How the stores fail: the keychain and the keyring throw InvalidOperationException, the
    /// credential manager a Win32Exception, and a Linux without libsecret can't load it at all.
    /// </summary>
    private static bool IsStoreFailure(Exception e) =>
        e is InvalidOperationException or Win32Exception or DllNotFoundException or EntryPointNotFoundException;
}
