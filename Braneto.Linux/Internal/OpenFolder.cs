using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Braneto.Desktop;
using Braneto.Desktop.Features;
using Braneto.Desktop.Services;
using Braneto.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace Braneto.Linux.Internal;

/// <summary>
/// The folder a start opens in, and one window per data folder: a second start hands its folder to the window that
/// is running, over that window's pipe, the way <c>braneto open</c> does, and ends.
/// </summary>
internal static class OpenFolder
{
    /// <summary>The file whose lock the running window holds, in the data folder.</summary>
    private const string ClaimFile = "window.lock";

    /// <summary>The file the running window names its pipe in, beside the claim, whose lock lets no other process read it.</summary>
    private const string PipeFile = "window.pipe";

    /// <summary>How long to wait before asking again while the running window's pipe is not up yet.</summary>
    private static readonly TimeSpan Retry = TimeSpan.FromMilliseconds(250);

    /// <summary>The folder named on the command line, made absolute; the current folder where none is.</summary>
    public static string Argument(string[] args) =>
        Path.GetFullPath(args.Length > 0 ? args[0] : Environment.CurrentDirectory);

    /// <summary>Takes the data folder's window lock, held until the claim is disposed.</summary>
    /// <param name="first">True where this is the only window of the data folder; false where another holds the lock.</param>
    /// <returns>The claim, or null where another window holds it.</returns>
    public static IDisposable? ClaimInstance(out bool first)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        try
        {
            // FileShare.None takes an exclusive lock, which the system drops when the process ends however it ends.
            var claim = new FileStream(Path.Combine(AppPaths.DataDirectory, ClaimFile), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            first = true;
            // A name an earlier window left is not this window's.
            Storage.Try(() => File.Delete(Path.Combine(AppPaths.DataDirectory, PipeFile)));
            return claim;
        }
        catch (IOException)
        {
            first = false;
            return null;
        }
    }

    /// <summary>
    /// Asks the running window to open <paramref name="folder"/> and come to the front: an <c>open</c> request with
    /// <c>cwd</c> and <c>activate</c>. A window still starting may not have its pipe up yet, so this asks again until
    /// one answers or <paramref name="timeout"/> has passed.
    /// </summary>
    /// <returns>True once the running window has answered.</returns>
    public static bool TryForward(string folder, TimeSpan timeout)
    {
        var request = new JsonObject
        {
            [ApiFields.Version] = AgentHooks.Version,
            [ApiFields.Method] = ApiMethods.Open,
            [ApiFields.Cwd] = folder,
            [ApiFields.Activate] = true,
        }.ToJsonString();
        var waited = Stopwatch.StartNew();
        while (waited.Elapsed < timeout)
        {
            if (RunningPipe() is { } pipe && Send(pipe, request, PipeTimeouts.ForApi(ApiMethods.Open)) is { } reply)
            {
                if (JsonNode.Parse(reply) is JsonObject answer && JsonRead.AsBool(answer[ApiFields.Ok]) != true)
                {
                    Console.Error.WriteLine($"braneto: the running window didn't open {folder}: {answer[ApiFields.Error]}");
                }

                return true;
            }

            Thread.Sleep(Retry);
        }

        return false;
    }

    /// <summary>Names this window's pipe where a second start of its data folder asks for it.</summary>
    public static void NamePipe(IServiceProvider services) =>
        Storage.Try(() => File.WriteAllText(Path.Combine(AppPaths.DataDirectory, PipeFile),
            AgentHooks.PipeFor(services.GetRequiredService<BackgroundHost>().PipeName)));

    /// <summary>The pipe the running window of this data folder named; null while it has named none.</summary>
    private static string? RunningPipe()
    {
        try
        {
            return File.ReadAllText(Path.Combine(AppPaths.DataDirectory, PipeFile));
        }
        catch (Exception e) when (Storage.IsFileError(e))
        {
            return null;
        }
    }

    /// <summary>Writes the request as one line and reads the answer line; null where no window answered in time.</summary>
    private static string? Send(string pipe, string request, TimeSpan timeout)
    {
        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            using var stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            stream.ConnectAsync(cancel.Token).GetAwaiter().GetResult();
            stream.WriteAsync(Encoding.UTF8.GetBytes(request + "\n"), cancel.Token).AsTask().GetAwaiter().GetResult();
            stream.FlushAsync(cancel.Token).GetAwaiter().GetResult();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadLineAsync(cancel.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or TimeoutException
                                      or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
