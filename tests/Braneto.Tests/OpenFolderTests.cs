using Braneto.Linux.Internal;

namespace Braneto.Tests;

public class OpenFolderTests
{
    [Fact]
    public void A_second_start_hands_its_folder_to_the_running_window()
    {
        using var platform = new TestPlatform { Pipe = "braneto-test-" + Guid.NewGuid().ToString("N")[..12] };
        var host = platform.Start();
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var claim = OpenFolder.ClaimInstance(out var first);
        OpenFolder.ClaimInstance(out var second);

        Environment.SetEnvironmentVariable("BRANETO_PIPE", platform.Pipe);
        try { Assert.True(OpenFolder.TryForward(folder, TimeSpan.FromSeconds(20))); }
        finally { Environment.SetEnvironmentVariable("BRANETO_PIPE", null); }
        host.OnMessage(TestPlatform.Message(new { type = "ready" }), null);

        var open = platform.WaitFor("api", m => m.GetProperty("args").TryGetProperty("cwd", out var cwd) && cwd.GetString() == folder);
        Assert.True(open.GetProperty("args").GetProperty("activate").GetBoolean());
        Assert.Equal((true, false), (first, second));
    }
}
