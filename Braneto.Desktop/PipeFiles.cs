using System.Diagnostics;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// The files behind the app's pipes. On Linux and macOS .NET serves a named pipe as a Unix socket,
/// <c>CoreFxPipe_&lt;name&gt;</c> in the temp folder, and a window that did not close cleanly
/// leaves it behind; on Windows a pipe has no file.
/// </summary>
internal static class PipeFiles
{
    private const string SocketPrefix = "CoreFxPipe_";

    /// <summary>Removes the socket files of the windows' own pipes (<c>braneto-&lt;pid&gt;</c>)
    /// whose process is gone.</summary>
    public static void ClearDead()
    {
        if (OperatingSystem.IsWindows())
            return;
        string[] files;
        try
        {
            files = Directory.GetFiles(Path.GetTempPath(), SocketPrefix + PipeNames.Prefix + "*");
        }
        catch (Exception e) when (Storage.IsFileError(e))
        {
            return;
        }
        foreach (var file in files)
        {
            if (int.TryParse(Path.GetFileName(file)[(SocketPrefix.Length + PipeNames.Prefix.Length)..], out var pid)
                && !IsRunning(pid))
                Delete(file);
        }
    }

    /// <summary>Removes the socket file of the pipe <paramref name="name"/>.</summary>
    public static void Remove(string name)
    {
        if (!OperatingSystem.IsWindows())
            Delete(Path.Combine(Path.GetTempPath(), SocketPrefix + name));
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var _ = Process.GetProcessById(pid);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>A file another user owns is left as it is.</summary>
    private static void Delete(string file)
    {
        try { File.Delete(file); }
        catch (Exception e) when (Storage.IsFileError(e)) { }
    }
}
