using System.Security.Cryptography;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

internal sealed partial class SecurityHandler
{
    /// <summary>Runs a vault action; a file or key that fails it is told to the page rather than thrown.</summary>
    private void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is CryptographicException)
        {
            _page.Post(new SecurityError(e.Message));
        }
    }
}
