using Braneto.Pty;

namespace Braneto.Tests;

public class PtyTests
{
    [Fact]
    public void A_shell_echoes_what_is_typed_resizes_and_reports_its_exit_code()
    {
        using var terminal = new Terminal(new PtyOptions("/bin/sh", 80, 24, Path.GetTempPath(), new Dictionary<string, string?> { ["PS1"] = "$ " }));
        terminal.Type("echo hi-$((1+2)); pwd\n");
        terminal.WaitFor("hi-3");
        terminal.WaitFor(Path.GetTempPath().TrimEnd('/'));

        terminal.Pty.Resize(100, 40);
        terminal.Type("stty size\n");
        terminal.WaitFor("40 100");

        terminal.Type("exit 7\n");
        Assert.True(terminal.Pty.Exited.Wait(TimeSpan.FromSeconds(20)));
        Assert.Equal(7, terminal.Pty.Exited.Result);
    }

    [Fact]
    public void A_program_that_is_not_there_does_not_start()
    {
        Assert.ThrowsAny<Exception>(() => PseudoTerminal.Start(new PtyOptions("/no/such/program")));
    }

    [Fact]
    public void A_quoted_word_with_a_space_stays_one_word()
    {
        Assert.Equal(["sh", "-c", "echo \"a b\"", "it's"], Braneto.Pty.Unix.CommandLine.Split("sh -c 'echo \"a b\"' it\\'s"));
    }
}
