/*
 * Serves the phone's file requests against this PC's FilesHandler. Answer reads a JSON body,
 * requires a non-empty pane and dispatches on the request path to a tree, a listing or folder
 * creation. UploadAsync receives a zip of exactly Content-Length bytes into a fresh temporary
 * folder, reserving disk room first, then unpacks it and copies the named item into place. Both
 * entry points check the phone's AllowTyping setting first. Success comes back as 200 JSON,
 * problems as 409 with an "error" field, and malformed input as 400 with an empty body.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Braneto.Desktop.Features;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Phone;

// The phone's file manager against the PC: a tiny directory tree, a detailed
// listing of one folder, and making a folder.
internal sealed class PcFilesApi
{
    private readonly FilesHandler _files;
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Upper bound on both the declared upload length and the unpacked size from ItemUnzip.Size; a
    /// length over it gives 400, an unpacked size over it gives NoRoom.
    /// </summary>
    private const long MaxUpload = 68719476736L;
    private const int Chunk = 81920;
    private const string TempPrefix = "braneto-in-";
    private const string NoRoom = "This computer doesn't have room for the copy.";
    private const string Refused = "Copying files here is off: on that computer, Settings › Remote › Allow typing.";
    /// <summary>
    /// How long one read may wait for bytes; Receive restarts this timer for every read.
    /// </summary>
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(1);

    public PcFilesApi(FilesHandler files, ISettingsStore settings)
    {
        _files = files;
        _settings = settings;
    }

    /// <summary>
    /// The request path must be one of the three cases in Answer's switch; any other path falls
    /// through to its 404 arm.
    /// </summary>
    public static bool Handles(string path) => path is "/api/files/tree" or "/api/files/list" or "/api/files/mkdir";

    public PhoneReply Answer(PhoneRequest request)
    {
        // The same gate as every other write from the phone.
        if (!_settings.Current.Phone.AllowTyping)
        {
            return Error(Refused);
        }
        JsonNode root;
        // Malformed JSON becomes null, so it takes the 400 branch below instead of throwing.
        try { root = JsonNode.Parse(request.Body); }
        catch (System.Text.Json.JsonException) { root = null; }
        if (root is not JsonObject body || JsonRead.AsText(body["pane"]) is not { Length: > 0 } pane)
        {
            return new PhoneReply(HttpStatusCode.BadRequest, "text/plain", System.Array.Empty<byte>(), "");
        }
        // May be null: the listing passes it through as is, while mkdir uses "" in its place.
        var path = JsonRead.AsText(body["path"]);
        // For the tree, "paths" entries that aren't text become "", a missing array becomes an
        // empty list, and "files" defaults to false.
        return request.Path switch
        {
            "/api/files/tree" => Json(_files.TreeJson(pane, null,
                body["paths"] is System.Text.Json.Nodes.JsonArray paths
                    ? paths.Select(p => JsonRead.AsText(p) ?? "").ToList() : new List<string>(),
                JsonRead.AsBool(body["files"]) ?? false)),
            "/api/files/list" => Json(_files.ListingJson(pane, null, path)),
            "/api/files/mkdir" => _files.MakeFolder(pane, path ?? "") is { } mkError ? Error(mkError) : Json("{}"),
            _ => new PhoneReply(HttpStatusCode.NotFound, "text/plain", System.Array.Empty<byte>(), ""),
        };
    }

    // A copy from another computer (RemotePcFiles.PutAsync): one zip, refused before any of it is
    // read, then received into a temporary folder, unpacked there and copied to its place.
    public async Task<PhoneReply> UploadAsync(PhoneRequest request, Stream stream, CancellationToken cancel)
    {
        if (!_settings.Current.Phone.AllowTyping)
        {
            return Error(Refused);
        }
        var pane = request.Headers.GetValueOrDefault("X-Braneto-Pane");
        // A missing directory header leaves dir null, which fails the check below.
        var dir = request.Headers.GetValueOrDefault("X-Braneto-Dir") is { } sentDir ? PcFiles.Decode(sentDir) : null;
        var name = request.Headers.GetValueOrDefault("X-Braneto-Name") is { } sentName ? PcFiles.Decode(sentName) : "";
        // Content-Length alone decides how many bytes Receive takes from the connection.
        if (string.IsNullOrEmpty(pane) || string.IsNullOrEmpty(dir) || !FilesHandler.IsFileName(name)
            || !long.TryParse(request.Headers.GetValueOrDefault("Content-Length"), out var length)
            || length is < 0 or > MaxUpload)
        {
            return new PhoneReply(HttpStatusCode.BadRequest, "text/plain", System.Array.Empty<byte>(), "");
        }

        // Room for the zip is reserved before the rest of the body is read; null means no room,
        // and the using releases the reservation when the method returns.
        using var zipRoom = DiskBudget.Shared.TryReserve(Path.GetTempPath(), length);
        if (zipRoom == null)
        {
            return Error(NoRoom);
        }
        // Each upload gets its own folder, which is removed recursively in the finally even after
        // a failure or cancellation.
        var temp = Directory.CreateTempSubdirectory(TempPrefix).FullName;
        try
        {
            var zip = Path.Combine(temp, "item.zip");
            // request.Body holds the body bytes already read along with the headers; Receive
            // writes those first, then the remainder from stream.
            await Receive(request.Body, stream, length, zip, cancel).ConfigureAwait(false);
            try
            {
                return await PlaceAsync(temp, zip, (pane, dir, name), cancel).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                // Only IO and bad-zip errors become 409 messages; any other exception,
                // cancellation included, propagates once the folder is deleted.
                return Error(ex.Message);
            }
        }
        finally
        {
            Directory.Delete(temp, true);
        }
    }

    private async Task<PhoneReply> PlaceAsync(string temp, string zip,
        (string Pane, string To, string Item) to, CancellationToken cancel)
    {
        var size = ItemUnzip.Size(zip);
        using var unpackRoom = size > MaxUpload ? null : DiskBudget.Shared.TryReserve(temp, size);
        var local = _files.IsLocal(to.Pane);
        // Room at the destination is reserved only for a local pane, and only once the temp
        // reservation has succeeded; both must be non-null to go on.
        using var copyRoom = local && unpackRoom != null ? DiskBudget.Shared.TryReserve(to.To, size) : null;
        if (unpackRoom == null || local && copyRoom == null)
        {
            return Error(NoRoom);
        }

        var extracted = Path.Combine(temp, "item");
        ItemUnzip.Extract(zip, extracted, size);
        // Room in the temp folder is released as soon as extraction ends, before the copy.
        unpackRoom.Dispose();
        var item = Path.Combine(extracted, to.Item);
        // The zip must contain a top-level entry with the name from X-Braneto-Name.
        if (!File.Exists(item) && !Directory.Exists(item))
        {
            return Error("The copy came without the item.");
        }
        // CopyHere runs on the thread pool; the token only stops it from starting, not a copy
        // already running. A null result means success.
        var problem = await Task.Run(() => _files.CopyHere(item, to.Pane, to.To, to.Item), cancel).ConfigureAwait(false);
        return problem is null ? Json("{}") : Error(problem);
    }

    private static async Task Receive(byte[] start, Stream stream, long length, string file, CancellationToken cancel)
    {
        await using var output = File.Create(file);
        // The bytes already read may run past length; only the first length are kept. With 1000
        // already read and length 600, it writes 600 and skips the loop.
        var have = Math.Min(start.Length, length);
        await output.WriteAsync(start.AsMemory(0, (int)have), cancel).ConfigureAwait(false);
        var buffer = new byte[Chunk];
        while (have < length)
        {
            // A new linked source per read restarts the idle timeout; a read that waits longer
            // than Idle is cancelled and throws.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            idle.CancelAfter(Idle);
            // Each read is capped at the bytes still owed, so nothing past length is taken from
            // the stream.
            var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - have)), idle.Token).ConfigureAwait(false);
            if (read == 0)
            {
                // The stream ended before length bytes had arrived.
                throw new IOException("The copy stopped before it was all sent.");
            }
            await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
            have += read;
        }
    }

    internal static PhoneReply Json(string json) =>
        new(HttpStatusCode.OK, MediaTypes.Utf8("application/json"), Encoding.UTF8.GetBytes(json), "");

    /// <summary>
    /// A 409 whose body is {"error": message}; PcPromptsApi reuses it for its own errors.
    /// </summary>
    internal static PhoneReply Error(string message) =>
        new(HttpStatusCode.Conflict, MediaTypes.Utf8("application/json"),
            Encoding.UTF8.GetBytes(new JsonObject { ["error"] = message }.ToJsonString()), "");
}
