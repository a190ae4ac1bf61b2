using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using static Braneto.Desktop.Services.Storage;

namespace Braneto.Desktop.Features;

// Export/import/probe for workspace layout files.
internal sealed class LayoutHandler(PageChannel page, IFileDialogs dialogs) : IMessageHandler
{
    // What a nameless export is called.
    private const string DefaultName = "workspace";

    public void Register(MessageRouter router)
    {
        router.On<LayoutExport>(m => ExportAsync(m.Name ?? DefaultName, m.Layout));
        router.On<LayoutImport>(_ => ImportAsync());
        router.On<LayoutProbe>(m => Probe(m.RequestId, m.Dir));
    }

    private async Task ImportAsync()
    {
        var file = await dialogs.PickLayoutToOpenAsync().ConfigureAwait(false);
        if (file is not null)
            Post(null, file, found: false);
    }

    // The layout arrives as the page's own JSON, and WorkspaceLayout reads JSON nodes;
    // so the page's snapshot goes through the exact rule the file path uses, which
    // means "what I see" and "what the file becomes" cannot drift.
    private async Task ExportAsync(string name, JsonElement layout)
    {
        var (normalized, _) = WorkspaceLayout.Normalize(
            (JsonObject?)JsonNode.Parse(layout.GetRawText()), null);
        if (normalized is null)
        {
            page.Post(new LayoutError("This workspace has no terminals to write down."));
            return;
        }
        var path = await dialogs.PickLayoutToSaveAsync(
            string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".braneto.yml").ConfigureAwait(false);
        if (path is null)
            return;
        try
        {
            AppPaths.WriteAtomically(path, WorkspaceLayoutWriter.ToYaml(normalized));
            page.Post(new LayoutExported(path));
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            page.Post(new LayoutError(ex.Message));
        }
    }

    // Asked many times a session (every cwd change, every profile choice, every
    // restored tab), so it must never prompt.
    private void Probe(string requestId, string? dir)
    {
        var path = string.IsNullOrWhiteSpace(dir)
            ? null
            : Path.Combine(AppPaths.ResolveWorkingDirectory(dir), ".braneto.yml");
        if (path is null || !File.Exists(path))
        {
            page.Post(new NoLayoutFound(requestId));
            return;
        }
        Post(requestId, path, found: true);
    }

    private void Post(string? requestId, string path, bool found)
    {
        JsonObject? normalized = null;
        IReadOnlyList<string> warnings;
        try
        {
            (normalized, warnings) = WorkspaceLayout.Parse(File.ReadAllText(path), Path.GetDirectoryName(path));
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            warnings = [ex.Message];
        }
        if (found)
            page.Post(new LayoutFound(requestId, normalized, warnings, path));
        else
            page.Post(new ImportedLayout(requestId, normalized, warnings, path));
    }
}
