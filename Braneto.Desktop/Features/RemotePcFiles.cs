using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Phone;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// Asking another paired computer to do things with its panes, and
/// handing it files, over HTTPS. A terminal that isn't on this
/// computer names the computer instead — `pc:<id>:<pane-id>`.
internal sealed class RemotePcFiles
{
    /// How long one request may take.
    static readonly TimeSpan AskTimeout = TimeSpan.FromSeconds(30);
    /// Putting sends the whole thing as one zip, so the clock is
    /// there for the transfer rather than for a single request.
    static readonly TimeSpan PutTimeout = TimeSpan.FromHours(2);

    const string Prefix = "pc:";
    const string TempPrefix = "braneto-out-";
    const string JsonType = "application/json";

    readonly RemotePcStore store;
    public RemotePcFiles(RemotePcStore store) => this.store = store;

    public static string TerminalId(string pc, string pane) => Prefix + pc + ":" + pane;
    public static bool Is(string? terminal) => terminal?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    /// One request. Everything that says no carries its own reason,
    /// which is what gets shown.
    public async Task<JsonObject> AskAsync(string terminal, string path, JsonObject body)
    {
        var (pc, pane) = Target(terminal);
        body["pane"] = pane;
        using var http = PcConnection.ClientFor(pc, AskTimeout);
        try
        {
            using var response = await http.PostAsync(new Uri(path, UriKind.Relative),
                new StringContent(body.ToJsonString(), Encoding.UTF8, JsonType)).ConfigureAwait(false);
            return await AnswerOf(response, pc).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new IOException("Couldn't reach " + pc.Name + ": " + ex.Message, ex);
        }
    }

    /// Sends a file (`name` alone) or a folder (`name` with what is
    /// inside it) from this computer, packed as a zip in a temporary
    /// folder that is removed afterwards.
    public async Task PutAsync(string terminal, string local, string dir, string name)
    {
        var (pc, pane) = Target(terminal);
        var staging = Directory.CreateTempSubdirectory(TempPrefix).FullName;
        try
        {
            var zip = Path.Combine(staging, "item.zip");
            Pack(local, name, zip);
            using var http = PcConnection.ClientFor(pc, PutTimeout);
            await using var content = File.OpenRead(zip);
            using var request = new HttpRequestMessage(HttpMethod.Put, new Uri("/api/files/put", UriKind.Relative))
            {
                Content = new StreamContent(content)
            };
            request.Content.Headers.ContentLength = content.Length;
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            request.Headers.Add("X-Braneto-Pane", pane);
            request.Headers.Add("X-Braneto-Dir", PcFiles.Encode(dir));
            request.Headers.Add("X-Braneto-Name", PcFiles.Encode(name));
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            await AnswerOf(response, pc).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new IOException("Couldn't reach " + pc.Name + ": " + ex.Message, ex);
        }
        finally
        {
            Directory.Delete(staging, true);
        }
    }

    /// The thing at `local` going into `zip` under the name of the
    /// thing itself, so a folder opens under its own name.
    static void Pack(string local, string name, string zip)
    {
        using var into = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create);
        if (File.Exists(local))
        {
            into.CreateEntryFromFile(local, name, System.IO.Compression.CompressionLevel.Fastest);
            return;
        }
        if (!Directory.Exists(local)) throw new IOException("It isn't there any more.");
        into.CreateEntry(name + "/"); // so an empty folder is a folder, not nothing
        foreach (var found in Directory.EnumerateFileSystemEntries(local, "*", SearchOption.AllDirectories))
        {
            var inside = name + "/" + Path.GetRelativePath(local, found).Replace('\\', '/');
            if (Directory.Exists(found)) into.CreateEntry(inside + "/");
            else into.CreateEntryFromFile(found, inside, System.IO.Compression.CompressionLevel.Fastest);
        }
    }

    static async Task<JsonObject> AnswerOf(HttpResponseMessage response, RemotePc pc)
    {
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonObject? body = null;
        try { body = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null; }
        catch (JsonException) { /* says nothing but the code */ }
        var error = body?["error"]?.AsText();
        if (error != null) throw new IOException(error);
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new IOException(pc.Name + " doesn't know this computer any more: pair with it again.");
        if (!response.IsSuccessStatusCode || body == null)
            throw new IOException($"{pc.Name} answered {(int)response.StatusCode}.");
        return body;
    }

    (RemotePc Pc, string PaneId) Target(string terminal)
    {
        var rest = terminal[Prefix.Length..];
        var colon = rest.IndexOf(':');
        if (colon > 0)
        {
            var id = rest[..colon];
            if (store.List().FirstOrDefault(p => p.Id == id) is { } pc) return (pc, rest[(colon + 1)..]);
        }
        throw new IOException("That computer isn't paired any more.");
    }
}
