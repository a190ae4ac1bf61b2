using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>
/// Playing a sound out through a chosen device.
/// </summary>
internal interface IAudioOutputs
{
    /// <summary>The output devices there are to play through.</summary>
    Task<IReadOnlyList<AudioOutput>> ListAsync();

    /// <summary>Plays <paramref name="file"/> at <paramref name="volume"/>, out through <paramref name="device"/>.</summary>
    void Play(string file, double volume, string device);
}
