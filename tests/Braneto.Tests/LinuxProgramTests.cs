using System.Text.Json;
using Braneto.Desktop;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using Braneto.Linux;
using Braneto.Linux.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace Braneto.Tests;

public class LinuxProgramTests
{
    [Fact]
    public void The_linux_composition_serves_the_page_through_the_host()
    {
        var sent = new List<string>();
        var platform = new LinuxPlatform(json => { lock (sent) sent.Add(json); }, Path.GetTempPath());
        var provider = new ServiceCollection()
            .AddBraneto()
            .AddPlatform(platform)
            .AddSingleton<ICredentialStore, LinuxKeyringStore>()
            .AddSingleton<IClipboardWatch, LinuxClipboard>()
            .AddSingleton<IFontCatalog, LinuxFonts>()
            .AddSingleton<IAudioOutputs, LinuxAudio>()
            .AddSingleton<IUpdateInstaller, LinuxUpdateInstaller>()
            .BuildServiceProvider();
        var host = provider.GetRequiredService<PageHost>();
        host.Start();
        var note = Path.Combine(Directory.CreateTempSubdirectory().FullName, "note.txt");

        host.OnMessage(JsonSerializer.SerializeToElement(new { type = "notepad:save", requestId = "l1", path = note, text = "linux" }), null);

        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!sent.ToArray().Any(json => json.Contains("\"notepad:saved\"") && json.Contains("\"l1\"")))
        {
            Assert.True(DateTime.UtcNow < deadline, "notepad:saved never came");
            Thread.Sleep(20);
        }
        Assert.Equal("linux", File.ReadAllText(note));
    }
}
