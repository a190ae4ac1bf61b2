using System.Text.Json;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;

namespace Braneto.Tests;

public class PageHostTests
{
    [Fact]
    public void Notepad_save_writes_each_note_and_one_without_a_path_asks_the_dialog()
    {
        var platform = new TestPlatform();
        var host = platform.Start();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var first = Path.Combine(folder, "first.txt");
        var asked = Path.Combine(folder, "asked.txt");

        host.OnMessage(TestPlatform.Message(new { type = "notepad:save", requestId = "1", path = first, text = "one" }), null);
        platform.Picked = asked;
        host.OnMessage(TestPlatform.Message(new { type = "notepad:save", requestId = "2", name = "asked", text = "two" }), null);

        Assert.Equal(first, platform.WaitFor("notepad:saved", m => m.GetProperty("requestId").GetString() == "1").GetProperty("path").GetString());
        Assert.Equal(asked, platform.WaitFor("notepad:saved", m => m.GetProperty("requestId").GetString() == "2").GetProperty("path").GetString());
        Assert.Equal("one", File.ReadAllText(first));
        Assert.Equal("two", File.ReadAllText(asked));
        Assert.Equal(1, platform.DialogsAsked);
    }

    [Fact]
    public void An_unknown_type_is_reported_not_thrown()
    {
        var host = new TestPlatform().Start();
        var error = Console.Error;
        var reported = new StringWriter();
        Console.SetError(reported);
        try { host.OnMessage(TestPlatform.Message(new { type = "no:such" }), null); }
        finally { Console.SetError(error); }
        Assert.Contains("no:such", reported.ToString());
    }

    [Fact]
    public void A_host_message_puts_its_type_first()
    {
        Assert.StartsWith("{\"type\":\"notepad:saved\",", HostMessage.Json(new ToPage.NotepadSaved("1", "/a"), PageChannel.Json));
        Assert.Equal("{\"type\":\"test:eval\",\"id\":\"i\",\"code\":\"c\"}", HostMessage.Json(new ToPage.TestEval("i", "c"), PageChannel.Json));
    }

    [Fact]
    public void A_type_registered_twice_fails_at_start()
    {
        var router = new MessageRouter(PageChannel.Json);
        router.On<FromPage.Kill>(_ => { });
        Assert.Throws<InvalidOperationException>(() => router.On<FromPage.Kill>(_ => { }));
    }

    [Fact]
    public void A_message_that_leaves_out_optional_fields_still_reads()
    {
        var router = new MessageRouter(PageChannel.Json);
        FromPage.GitViewBranches? read = null;
        router.On<FromPage.GitViewBranches>(m => read = m);
        Assert.True(router.Dispatch(JsonDocument.Parse("{\"type\":\"gitview:branches\"}").RootElement, null!));
        Assert.NotNull(read);
    }
}
