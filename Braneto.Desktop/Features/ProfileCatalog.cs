using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The profiles a tab can open: this machine's, found by <see cref="SessionProfiles"/>, and the containers and pods
/// running now, found by <see cref="DynamicSources"/>. Those answer slowly, so they are looked for in the background
/// and the page is sent the list again once they have answered; until then the last ones found stand.
/// </summary>
internal sealed class ProfileCatalog(PageChannel page, ISettingsStore settings, DynamicSources dynamic) : IStartable
{
    private IReadOnlyList<SessionProfile> _all = [];
    private IReadOnlyList<SessionProfile> _running = [];
    private readonly Lock _detecting = new();

    /// <summary>Every profile, this machine's first.</summary>
    public IReadOnlyList<SessionProfile> All => _all is { Count: > 0 } all ? all : Detect();

    public void Start() => Task.Run(Discover);

    /// <summary>Looks for this machine's profiles again, and keeps the containers and pods last found.</summary>
    public IReadOnlyList<SessionProfile> Detect()
    {
        // One at a time, so a look that began before a settings change can't end after a later one and put back what it found.
        lock (_detecting)
        {
            var found = SessionProfiles.Detect(settings.Current).ToList();
            found.AddRange(_running.Where(r => found.All(f => f.Id != r.Id)));
            return _all = found;
        }
    }

    /// <summary>The profiles as the page lists them.</summary>
    public IReadOnlyList<ToPage.ProfileSummary> Summaries() =>
        All.Select(p => new ToPage.ProfileSummary(p.Id, p.Name, p.Description, p.Icon, p.Source, p.Tags ?? [], p.StartCommand, p.ShellIcon))
            .ToList();

    /// <summary>Rescans: the page gets this machine's profiles at once, and the list again if the running containers change it.</summary>
    public void Refresh() => Task.Run(() =>
    {
        Detect();
        Post();
        Discover();
    });

    public bool Has(string id) => All.Any(p => p.Id == id);

    /// <summary>The profile with this id; else the default one the settings name; else the first there is.</summary>
    public SessionProfile Find(string? id)
    {
        var all = All;
        return all.FirstOrDefault(p => p.Id == id)
            ?? all.FirstOrDefault(p => p.Id == settings.Current.Shells.DefaultProfile)
            ?? all[0];
    }

    /// <summary>Asks the container engine and the cluster what is running; the page is sent the list when that changes it.</summary>
    private void Discover()
    {
        var before = _running;
        _running = settings.Current.Shells.DynamicSources ? dynamic.Detect() : [];
        Detect();
        if (before.Count > 0 || _running.Count > 0) Post();
    }

    private void Post() => page.Post(new ToPage.ProfileList(Summaries()));
}
