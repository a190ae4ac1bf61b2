using System.Globalization;
using System.Text.Json;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using static Braneto.Desktop.Messaging.ToPage;

namespace Braneto.Linux.Internal;

/// <summary>
///   The sound server's outputs (PulseAudio, or PipeWire speaking its protocol), listed by pactl and played to by
///   paplay.
/// </summary>
sealed class LinuxAudio(IProcessRunner processes) : IAudioOutputs
{
    const string NameField = "name";
    const string DescriptionField = "description";

    /// <summary>paplay's full volume; it scales linearly below.</summary>
    const double FullVolume = 65536;

    /// <summary>Each output sink: its name, which paplay takes as the device, and the description people read.</summary>
    public async Task<IReadOnlyList<AudioOutput>> ListAsync()
    {
        ProcessResult listed;
        try
        {
            listed = await processes.RunAsync(new ProcessRequest("pactl", ["--format=json", "list", "sinks"]))
                .ConfigureAwait(false);
        }
        catch (IOException)
        {
            // No pactl, or no sound server answering in time: nothing to choose from.
            return [];
        }

        if (!listed.Succeeded)
        {
            return [];
        }

        using var sinks = JsonDocument.Parse(listed.Output);
        return [.. sinks.RootElement.EnumerateArray()
            .Where(sink => sink.TryGetProperty(NameField, out _))
            .Select(sink => new AudioOutput(
                sink.GetProperty(NameField).GetString()!,
                sink.TryGetProperty(DescriptionField, out var description) ? description.GetString()! : sink.GetProperty(NameField).GetString()!))];
    }

    /// <summary>Plays the file through paplay without waiting for it; a sound that can't play is let go.</summary>
    public void Play(string file, double volume, string device) =>
        _ = Task.Run(() =>
        {
            try
            {
                processes.Run(new ProcessRequest("paplay",
                [
                    "--device=" + device,
                    "--volume=" + ((int)(volume * FullVolume)).ToString(CultureInfo.InvariantCulture),
                    file,
                ]));
            }
            catch (IOException)
            {
                // Missing, or too long: the chimes are a convenience.
            }
        });
}
