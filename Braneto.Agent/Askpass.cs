using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;
using System.Text;
using Braneto.Desktop;
using Braneto.Shared;

namespace Braneto.Agent;

/// <summary>
/// This copy of Braneto answering ssh's question — ssh runs it instead of
/// asking anybody itself, because it has nobody to ask.
///
/// "What is the password for user@host?" is a question about a secret. If the
/// environment names a keychain credential (BRANETO_CREDENTIAL — a credential's
/// name, which contains no secret), the answer comes out of the keychain; if it
/// names 1Password, out of `op`. Only when neither answers does this ask on the
/// terminal itself.
///
/// Exit 0 with one line of stdout is an answer; anything else is a refusal, and
/// ssh says what it says when somebody refuses.
/// </summary>
internal static class Askpass
{
    private const string OnePasswordCli = "op";
    private static readonly string[] OnePasswordRead = ["read", "--no-newline"];
    private static readonly TimeSpan OnePasswordTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Where the console lives — and where asking works even with stdout
    /// redirected, because CONOUT$/CONIN$ and /dev/tty are the terminal itself.</summary>
    private const string WindowsConsoleOut = "CONOUT$";
    private const string WindowsConsoleIn = "CONIN$";
    private const string UnixTerminal = "/dev/tty";
    private const uint EnableEchoInput = 0x0004;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(SafeFileHandle handle, out uint mode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleMode(SafeFileHandle handle, uint mode);

    /// <summary>Turn the terminal's echo of typed characters on or off; true when it changed.</summary>
    private static bool SetEcho(Stream terminal, bool on)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                SafeFileHandle handle = ((FileStream)terminal).SafeFileHandle;
                if (!GetConsoleMode(handle, out uint mode)) return false;
                return SetConsoleMode(handle, on ? mode | EnableEchoInput : mode & ~EnableEchoInput);
            }
            using var stty = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", $"stty {(on ? "echo" : "-echo")} < {UnixTerminal}"])
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            })!;
            stty.WaitForExit();
            return stty.ExitCode == 0;
        }
        catch (Win32Exception) { return false; }
    }

    public static int Run(string[] args)
    {
        string prompt = args.Length > 0 ? args[0] : "";
        string reference = Environment.GetEnvironmentVariable("BRANETO_CREDENTIAL") ?? "";
        if (IsSecretPrompt(prompt))
        {
            string? secret = Secret(reference);
            if (secret is not null)
            {
                Console.Out.Write(secret + "\n");
                return 0;
            }
        }
        return AskOnConsole(prompt);
    }

    /// <summary>
    /// "Are you sure you want to continue connecting" and host-key replies are questions a
    /// human ANSWERS — handing back the SSH password for them is wrong, not convenient.
    /// Only questions that NAME a secret get one taken from the keychain / 1Password.
    /// </summary>
    public static bool IsSecretPrompt(string prompt) =>
        prompt.Contains("password", StringComparison.OrdinalIgnoreCase)     // "Password:" and "(root@somewhere) Password:"
            || prompt.Contains("passphrase", StringComparison.OrdinalIgnoreCase)
            || prompt.Contains("PIN", StringComparison.Ordinal);            // "Enter PIN:" — never a host key or continue-connecting question

    /// <summary>The secret the reference names, or null.
    ///
    /// A keychain credential is read from the platform keychain: libsecret on
    /// Linux, the keychain on macOS, the credential store on Windows. A
    /// 1Password reference is read with `op read`. A failure of either is a
    /// null, and the question goes to the terminal instead.</summary>
    public static string? Secret(string reference)
    {
        string? secretReference = CredentialReference.Read(reference, "wincred");
        if (secretReference is not null)
        {
            if (OperatingSystem.IsLinux()) { try { return LibSecret.Lookup(secretReference); } catch (Exception e) when (e is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException) { return null; } }
            if (OperatingSystem.IsMacOS()) { try { return MacKeychain.Lookup(secretReference); } catch (InvalidOperationException) { return null; } }
            return WindowsCredentials.Read(secretReference);
        }
        // Not a keychain credential — perhaps a 1Password one.
        string? onePassword = CredentialReference.Read(reference, OnePasswordCli);
        if (onePassword is not null)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(OnePasswordCli, [.. OnePasswordRead, onePassword])
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Utf8Output.Encoding,
                    CreateNoWindow = true,
                })!;
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(OnePasswordTimeout);
                return process.ExitCode == 0 && output.Length > 0 ? output : null;
            }
            catch (Win32Exception) { return null; }
        }
        return null;
    }

    /// <summary>Ask the person at the terminal. stdout stays the channel the answer
    /// goes back on, so the question and the answer go through the terminal itself.</summary>
    private static int AskOnConsole(string prompt)
    {
        string outPath, inPath;
        if (!OperatingSystem.IsWindows()) { outPath = UnixTerminal; inPath = UnixTerminal; }
        else { outPath = WindowsConsoleOut; inPath = WindowsConsoleIn; }

        try
        {
            // The terminal DIRECTLY, never our own stdout/stdin: stdout is where
            // the answer goes back to ssh, so the question can only go to the
            // terminal.
            using var writer = new StreamWriter(new FileStream(outPath, FileMode.Open, FileAccess.Write), Utf8Output.Encoding) { AutoFlush = true };
            using var terminalIn = new StreamReader(new FileStream(inPath, FileMode.Open, FileAccess.Read), Encoding.UTF8);
            // A secret is typed unseen; an answer such as "yes" stays on the screen.
            bool echoOff = IsSecretPrompt(prompt) && SetEcho(terminalIn.BaseStream, false);
            writer.Write(prompt);
            string? answer;
            try { answer = terminalIn.ReadLine(); }
            finally
            {
                if (echoOff) { SetEcho(terminalIn.BaseStream, true); writer.Write("\n"); }
            }
            if (answer is null) return 1; // ctrl-d — ssh was told nothing, so it says so
            Console.Out.Write(answer + "\n");
            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 1; // no terminal to ask on either — ssh reports "no" rather than hanging
        }
    }
}
