using Braneto.Linux.Internal;

namespace Braneto.Tests;

public class OpenFolderTests
{
    [Fact]
    public void A_second_start_hands_its_folder_to_the_pipe_its_data_folder_s_window_named()
    {
        using var platform = new TestPlatform { Pipe = "braneto-test-" + Guid.NewGuid().ToString("N")[..12] };
        var host = platform.Start();
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var claim = OpenFolder.ClaimInstance(out var first);
        OpenFolder.ClaimInstance(out var second);
        OpenFolder.NamePipe(platform.Services);

        Assert.True(OpenFolder.TryForward(folder, TimeSpan.FromSeconds(20)));
        host.OnMessage(TestPlatform.Message(new { type = "ready" }), null);

        var open = platform.WaitFor("api", m => m.GetProperty("args").TryGetProperty("cwd", out var cwd) && cwd.GetString() == folder);
        Assert.True(open.GetProperty("args").GetProperty("activate").GetBoolean());
        Assert.Equal((true, false), (first, second));
    }
}
