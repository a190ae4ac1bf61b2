using Braneto.Agent;
using Braneto.Pty;

namespace Braneto.Tests;

public class AgentProgramTests
{
    private static readonly Dictionary<string, string?> NoApp = new()
    {
        ["BRANETO_PIPE"] = "braneto-test-nobody-" + Environment.ProcessId,
    };

    [Fact]
    public void Help_prints_the_commands()
    {
        var (code, output, _) = Programs.Run("braneto", args: "help");
        Assert.Equal(0, code);
        Assert.Contains("braneto list [--json]", output);
    }

    [Fact]
    public void List_without_the_app_says_so_and_fails()
    {
        var (code, _, error) = Programs.Run("braneto", NoApp, args: "list");
        Assert.NotEqual(0, code);
        Assert.Contains("Braneto didn't answer.", error);
    }

    [Fact]
    public void Askpass_with_nothing_stored_asks_on_the_terminal()
    {
        using var terminal = new Terminal(new PtyOptions($"{Programs.Path("braneto-askpass")} Password:",
            Environment: new Dictionary<string, string?> { ["BRANETO_CREDENTIAL"] = null }));
        terminal.WaitFor("Password:");
        Assert.StartsWith("Password:", terminal.Seen, StringComparison.Ordinal);
        terminal.Type("hunter2\r");
        Assert.True(terminal.Pty.Exited.Wait(TimeSpan.FromSeconds(20)));
        Assert.Equal(0, terminal.Pty.Exited.Result);
        terminal.WaitFor("hunter2");
        Assert.DoesNotContain("Password:hunter2", terminal.Seen); // typed unseen: only the answer shows
    }

    [Fact]
    public void The_hook_without_a_pane_exits_quietly()
    {
        var (code, output, error) = Programs.Run("braneto-hook", new Dictionary<string, string?> { ["BRANETO_PANE_ID"] = null },
            "{\"session_id\":\"s\"}", "hook", "1", "claude", "Stop");
        Assert.Equal((0, "", ""), (code, output, error));
    }

    [Fact]
    public void A_path_with_a_file_name_folds_to_its_folder_and_one_without_stays_whole()
    {
        Assert.Equal(["src/./a", "/tmp/build"], Protocol.CommandFolders("cd src && cat ./a/b.txt /tmp/build"));
    }

    [Fact]
    public void Only_a_prompt_that_names_a_secret_gets_one()
    {
        Assert.True(Askpass.IsSecretPrompt("(root@host) Password:"));
        Assert.False(Askpass.IsSecretPrompt("Are you sure you want to continue connecting (yes/no)?"));
    }
}
