using Photino.NET;
using static Braneto.Desktop.Messaging.FromPage;
using Braneto.Desktop.Platform;

namespace Braneto.Linux;

/// <summary>
/// What the window needs from the operating system, built on Photino.NET.
/// </summary>
/// <param name="send">Hands a message to the page.</param>
/// <param name="startFolder">Where a new session starts in.</param>
internal abstract class PhotinoPlatform(Action<string> send, string startFolder)
    : IPageSink, IAppWindow, IFileDialogs
{
    /// <summary>The window the page HTML is shown in, once created.</summary>
    private PhotinoWindow? _window;

    /// <summary>Takes the window the page HTML is shown in.</summary>
    public void Attach(PhotinoWindow window) => _window = window;

    /// <summary>The folder a new session starts in when nothing else asked for one.</summary>
    public string StartFolder { get; } = startFolder;

    /// <summary>Asks for the window to be shown and brought to the front.</summary>
    public void BringToFront() => Activate?.Invoke();

    /// <summary>Raised when the page asks the window to do something - its caption buttons, drags and resizes.</summary>
    public event Action<Window>? WindowActionRequested;

    /// <summary>Raised when the window should be shown and brought to the front.</summary>
    public event Action? Activate;

    /// <summary>Raised when the window should close.</summary>
    public event Action? CloseRequested;

    /// <summary>Raised when the app should quit.</summary>
    public event Action? QuitRequested;

    /// <summary>Raised once the page is ready.</summary>
    public event Action? Loaded;

    /// <summary>Hands the page a message.</summary>
    public void Send(string json) => send(json);

    /// <summary>Passes on what the page asked the window to do.</summary>
    public void Act(Window action) => WindowActionRequested?.Invoke(action);

    /// <summary>Runs an action on the window's own thread.</summary>
    /// <remarks>
    /// Photino's own Invoke runs it on the GTK main loop's own thread on Linux and on the Cocoa main
    /// thread on macOS, both - so what applies a window's change of looks runs the same way on either, with no
    /// per-OS dispatch branch.
    /// </remarks>
    public void OnWindowThread(Action action) => _window?.Invoke(() => action());

    /// <summary>Closes the window.</summary>
    public void CloseNow() => CloseRequested?.Invoke();

    /// <summary>Asks the app to quit.</summary>
    public void Quit() => QuitRequested?.Invoke();

    /// <summary>No notification badge to set on this platform.</summary>
    public void ShowBadge(int count)
    {
    }

    /// <summary>Lets it be known that the page is ready.</summary>
    public void PageReady() => Loaded?.Invoke();

    /// <summary>No drag picture to show on this platform.</summary>
    public void ShowDragPicture(DragPicture picture)
    {
    }

    /// <summary>The page as base64-encoded JPEG.</summary>
    /// <remarks>
    /// Null where the window has none yet, or the platform can't do this at all - which is every one but Linux.
    /// </remarks>
    public Task<string?> CapturePageAsync()
    {
        if (!OperatingSystem.IsLinux() || _window == null)
        {
            return Task.FromResult<string?>(null);
        }

        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        _window.Invoke(() =>
        {
            var window = GtkWindow.Find();
            if (window == null)
            {
                done.TrySetResult(null);
            }
            else
            {
                PageSnapshot.Take(window.Value, done);
            }
        });
        return done.Task;
    }

    /// <summary>Where a session starts and what a dialog opens at - the home directory's.</summary>
    protected static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>A folder chosen in by the human user - or where the user said none was.</summary>
    public async Task<string?> PickFolderAsync(string title, string? initial, string? over = null) =>
        _window == null
            ? null
            : (await _window.ShowOpenFolderAsync(title, initial, multiSelect: false).ConfigureAwait(false))
            ?.FirstOrDefault();

    /// <summary>Where the human user would like to save a workspace layout file, under a given name - or null where they said none is wanted.</summary>
    public async Task<string?> PickLayoutToSaveAsync(string fileName)
    {
        if (_window == null)
        {
            return null;
        }

        var path = await _window.ShowSaveFileAsync(title: "Export workspace layout",
                Path.Combine(Home, fileName), [("Braneto layout", ["*.yml"])])
            .ConfigureAwait(false);
        return string.IsNullOrEmpty(path) ? null : path;
    }

    /// <summary>Where the human user would like to save a zipped copy of the history, under <paramref name="fileName"/> - or where they said none is wanted (<c>null</c>).</summary>
    public async Task<string?> PickZipToSaveAsync(string fileName)
    {
        if (_window == null)
        {
            return null;
        }

        var path = await _window.ShowSaveFileAsync(title: "Export history",
                Path.Combine(Home, fileName), [("Zip archive", ["*.zip"])])
            .ConfigureAwait(false);
        return string.IsNullOrEmpty(path) ? null : path;
    }

    /// <summary>A workspace layout file chosen in by the human user - or null where they said none was.</summary>
    public async Task<string?> PickLayoutToOpenAsync() => _window == null
        ? null
        : (await _window
                .ShowOpenFileAsync(title: "Import workspace layout", Home, multiSelect: false,
                    [("Braneto layout", ["*.yml", "*.yaml"]), ("All files", ["*"])]).ConfigureAwait(false))
            ?.FirstOrDefault();

    public async Task<string?> PickTextToSaveAsync(string fileName, string? folder)
    {
        if (_window == null)
        {
            return null;
        }

        var path = await _window.ShowSaveFileAsync(title: "Save note",
                Path.Combine(folder ?? Home, fileName), [("Text files", ["*.txt", "*.md"]), ("All files", ["*"])])
            .ConfigureAwait(false);
        return string.IsNullOrEmpty(path) ? null : path;
    }

    public async Task<string?> PickTextToOpenAsync() => _window == null
        ? null
        : (await _window
                .ShowOpenFileAsync(title: "Open in the Notepad", Home, multiSelect: false,
                    [("All files", ["*"]),
                    ("Text files", ["*.txt", "*.md"])]).ConfigureAwait(false))
            ?.FirstOrDefault();

    /// <summary>Some files chosen in by the human user.</summary>
    /// <remarks>Empty where they said none were.</remarks>
    public async Task<IReadOnlyList<string>> PickFilesAsync(string title) => _window == null
        ? []
        : await _window
              .ShowOpenFileAsync(title, Home, multiSelect: true)
              .ConfigureAwait(false) ?? [];

    /// <summary>Runs a program and answers with what it wrote to its standard output.</summary>
    /// <remarks>
    /// Where the program is not installed or can't start, this answers null.
    /// </remarks>
    protected static string? Query(string file, params string[] args)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(file)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            using var process = System.Diagnostics.Process.Start(info);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(SystemQueryTimeout);
            return output;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            // Where the tool is not installed, or refuses to start.
            return null;
        }
    }

    /// <summary>Starts a program without waiting for it.</summary>
    /// <remarks>Where the program is missing or refuses to start, this says so on the standard error and answers false.</remarks>
    protected static bool Run(string file, params string[] args)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = false };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            System.Diagnostics.Process.Start(info)?.Dispose();
            return true;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            // Nothing by that name - or one that refuses to start: nothing to launch a file with.
            Console.Error.WriteLine($"braneto: {file}: {error.Message}");
            return false;
        }
    }

    /// <summary>Runs a program to its end, throwing an <see cref="IOException"/> where it fails.</summary>
    /// <remarks>
    /// The standard error is read to its end before the exit is waited for, so the child never blocks on a full pipe;
    /// a failed program's own complaint is the exception's message, or <paramref name="failure"/> where it said nothing.
    /// </remarks>
    protected static void RunToEnd(string file, string failure, params string[] args)
    {
        var info = new System.Diagnostics.ProcessStartInfo(file)
        { UseShellExecute = false, RedirectStandardError = true };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        using var process = System.Diagnostics.Process.Start(info)
            ?? throw new IOException($"{file} didn't start.");
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new IOException(string.IsNullOrWhiteSpace(error) ? failure : error.Trim());
        }
    }

    /// <summary>
    /// How long a query waits for its program to exit.
    /// </summary>
    private static readonly TimeSpan SystemQueryTimeout = TimeSpan.FromSeconds(5);
}
