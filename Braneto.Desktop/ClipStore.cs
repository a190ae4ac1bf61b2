using System.Text.Json;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>
/// The clipboard history (design §4.4): what was copied, in the terminal or in other applications, newest first, up to
/// <see cref="ClipSettings.Limit"/> entries besides the pinned ones. With <see cref="ClipSettings.Keep"/> it's kept sealed
/// in the vault through a restart; without, it lasts as long as the app.
/// </summary>
internal sealed class ClipStore(ISettingsStore settings, Vault vault)
{
    private const string FileName = "clips.tmw";

    /// <summary>How much of a clip's text the list shows; the whole of it is had by taking the clip.</summary>
    public const int PreviewChars = 500;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Lock _lock = new();

    // Newest first.
    private List<Clip>? _clips;

    private string FilePath => vault.PathOf(FileName);

    /// <summary>
    /// Adds a copy at the top. The same text copied again moves its entry up rather than adding a second (the terminal's
    /// copy reaches the clipboard too). Nothing is kept while the history is off, or when the text is empty.
    /// </summary>
    /// <param name="kind">What the copier says it is, one of <see cref="ClipKinds"/>; otherwise it's worked out from the text.</param>
    /// <returns>Whether the history changed.</returns>
    public bool Add(string text, string source, string? kind = null)
    {
        var clipSettings = settings.Current.Clips;

        if (!clipSettings.Enabled || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        using (_lock.EnterScope())
        {
            var clips = Load();
            var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var index = clips.FindIndex(c => c.Text == text);
            Clip clip;

            if (index >= 0)
            {
                clip = clips[index] with { At = at };
                clips.RemoveAt(index);
            }
            else
            {
                var found = kind is not null && ClipKinds.All.Contains(kind) ? kind : KindOf(text);
                clip = new Clip(Guid.NewGuid().ToString("N"), found, text, source, at,
                    Folder: found == ClipKinds.Path ? Directory.Exists(text.Trim()) : null);
            }

            clips.Insert(0, clip);
            Trim(clips, clipSettings.Limit);
            Save(clips);
            return true;
        }
    }

    /// <summary>The history as the page lists it.</summary>
    public IReadOnlyList<ClipView> Views()
    {
        using (_lock.EnterScope())
        {
            return Load().Select(ViewOf).ToList();
        }
    }

    /// <summary>The clip with <paramref name="id"/>, or null when it's gone.</summary>
    public Clip? Get(string id)
    {
        using (_lock.EnterScope())
        {
            return Load().FirstOrDefault(c => c.Id == id);
        }
    }

    /// <summary>The whole text of a clip, or null when it's gone.</summary>
    public string? TextOf(string id) => Get(id)?.Text;

    /// <summary>Whether the clip is a secret, which is never shown or sent away from the terminal.</summary>
    public bool IsSecret(string id) => Get(id)?.Kind == ClipKinds.Secret;

    /// <summary>Pins or unpins a clip: a pinned one stays through <see cref="Clear"/> and the limit.</summary>
    /// <returns>Whether there was such a clip.</returns>
    public bool Pin(string id, bool pinned) => Change(clips =>
    {
        var index = clips.FindIndex(c => c.Id == id);

        if (index < 0)
        {
            return false;
        }

        clips[index] = clips[index] with { Pinned = pinned };
        return true;
    });

    /// <summary>Removes one clip, pinned or not.</summary>
    /// <returns>Whether there was such a clip.</returns>
    public bool Forget(string id) => Change(clips => clips.RemoveAll(c => c.Id == id) > 0);

    /// <summary>Removes every clip that isn't pinned.</summary>
    public void Clear() => Change(clips =>
    {
        clips.RemoveAll(c => !c.Pinned);
        return true;
    });

    private bool Change(Func<List<Clip>, bool> change)
    {
        using (_lock.EnterScope())
        {
            var clips = Load();

            if (!change(clips))
            {
                return false;
            }

            Save(clips);
            return true;
        }
    }

    private List<Clip> Load()
    {
        if (_clips is null)
        {
            using var document = settings.Current.Clips.Keep ? vault.ReadJson(FilePath) : null;
            _clips = document?.RootElement.Deserialize<List<Clip>>(Json) ?? [];
        }

        return _clips;
    }

    /// <summary>Sealed in the vault while the history is kept; otherwise whatever an earlier run kept is removed.</summary>
    private void Save(List<Clip> clips)
    {
        if (settings.Current.Clips.Keep)
        {
            Storage.Try(() => vault.WriteSealed(FilePath, JsonSerializer.Serialize(clips, Json)));
        }
        else
        {
            Storage.Try(() => File.Delete(FilePath));
        }
    }

    /// <summary>Drops the oldest unpinned clips past <paramref name="limit"/>.</summary>
    private static void Trim(List<Clip> clips, int limit)
    {
        for (var i = clips.Count - 1; i >= 0 && clips.Count > limit; i--)
        {
            if (!clips[i].Pinned)
            {
                clips.RemoveAt(i);
            }
        }
    }

    /// <summary>A secret, a web address, a file or folder that's there, or plain text.</summary>
    private static string KindOf(string text)
    {
        var trimmed = text.Trim();

        if (SecretRedactor.Redact(text) != text)
        {
            return ClipKinds.Secret;
        }

        if (trimmed.Contains('\n'))
        {
            return ClipKinds.Text;
        }

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            return ClipKinds.Url;
        }

        return Path.IsPathFullyQualified(trimmed) && (File.Exists(trimmed) || Directory.Exists(trimmed)) ? ClipKinds.Path : ClipKinds.Text;
    }

    private static ClipView ViewOf(Clip clip) => new(
        clip.Id, clip.Kind,
        clip.Kind == ClipKinds.Secret ? "" : clip.Text.Length > PreviewChars ? clip.Text[..PreviewChars] : clip.Text,
        clip.Text.Count(c => c == '\n') + 1, clip.Text.Length, clip.Source, clip.At, clip.Pinned,
        clip.Width, clip.Height, clip.Bytes, clip.Folder);
}
