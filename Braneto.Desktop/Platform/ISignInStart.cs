using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Whether Braneto starts when the Windows account signs in.</summary>
internal interface ISignInStart
{
    /// <summary>Makes it so, pointing at <paramref name="hostExe"/>.</summary>
    void Set(bool wanted, string hostExe);
}
