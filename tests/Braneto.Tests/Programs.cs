using System.Diagnostics;

namespace Braneto.Tests;

/// <summary>The <c>braneto</c> program under one of its names, as its build lays it beside the tests.</summary>
internal static class Programs
{
    public static string Path(string name)
    {
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, name);
        lock (typeof(Programs))
            if (!File.Exists(path)) File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "braneto"), path);
        return path;
    }

    /// <summary>Runs it to the end: its exit code and what it wrote.</summary>
    public static (int Code, string Output, string Error) Run(string name, IDictionary<string, string?>? environment = null, string input = "", params string[] args)
    {
        var start = new ProcessStartInfo(Path(name), args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (key, value) in environment ?? new Dictionary<string, string?>()) start.Environment[key] = value;
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(30_000)) process.Kill();
        return (process.ExitCode, output.Result, error.Result);
    }
}
