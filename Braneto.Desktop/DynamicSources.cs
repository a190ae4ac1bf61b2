using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>
/// Sessions that find themselves: the containers and pods running right
/// now, gathered with the same CLIs the user already has set up. Each is built as an ordinary <c>SessionProfile</c>, so
/// connecting goes through the normal path, and nothing here remembers a dead container between runs. A backend that
/// isn't installed, or isn't running, contributes nothing; a slow one is cut off after a few seconds rather than holding
/// the group up. Containers come first: listing pods has to ask the cluster, which is a lot slower than asking the local
/// engine.
/// </summary>
internal sealed partial class DynamicSources
{
    /// <summary>
    /// Long enough for a cluster on the far side of a VPN to answer, short enough that a stopped cluster
    /// -- one that simply doesn't answer -- can't hold up the group. The kubectl calls are the slow part.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    /// <summary>A ceiling on how many are listed each, whatever the machine is actually running.</summary>
    private const int MaxEach = 60;

    private static class PodFields
    {
        public const string Items = "items";
        public const string Metadata = "metadata";
        public const string Name = "name";
        public const string Namespace = "namespace";
        public const string DefaultNamespace = "default";
    }

    /// <summary>
    /// Runs <c>file args…</c> and returns its stdout, or <see langword="null"/> when the tool isn't there, exits unhappily
    /// or overruns <see cref="Timeout"/>. Always the same two shapes of answer: a usable string, or "nothing, please".
    /// </summary>
    public delegate string? Runner(string file, params string[] args);

    /// <summary>The shell offered inside a container or pod: bash when it has it, sh when it doesn't.</summary>
    private const string BestShell = "sh -c \"if command -v bash >/dev/null 2>&1; then exec bash; else exec sh; fi\"";

    private readonly IProcessRunner runner;

    public DynamicSources(IProcessRunner runner) => this.runner = runner;

    /// <summary>
    /// A name safe to pass to a shell command unquoted: letters, digits, and <c>._:/@-</c>. A container or pod name from
    /// somewhere else is never trusted any further than that.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.:/@-]*$")]
    private static partial Regex SafeName();

    /// <summary>Looks production-ish by name, so it gets tagged as such.</summary>
    [GeneratedRegex(@"(?<![a-z])prod(uction)?(?![a-z])", RegexOptions.IgnoreCase)]
    private static partial Regex LooksLikeProduction();

    public List<SessionProfile> Detect() => Detect(Run);

    public static List<SessionProfile> Detect(Runner run)
    {
        var found = new List<SessionProfile>();
        found.AddRange(Containers(run));
        found.AddRange(Pods(run));
        return found;
    }

    private string? Run(string file, params string[] args)
    {
        try
        {
            var result = runner.Run(new ProcessRequest(file, args) { Timeout = Timeout });
            return result.Succeeded ? result.Text : null;
        }
        catch (IOException) { return null; }     // not installed: the common case for a backend you don't use
    }

    public static IEnumerable<SessionProfile> Containers(Runner run)
    {
        var listing = run("docker", "ps", "--format", "{{json .}}");
        if (listing is null)
            yield break;
        var count = 0;
        foreach (var raw in listing.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            JsonElement row;
            try { row = JsonElement.Parse(raw); }
            catch (JsonException) { continue; }

            // Asking without `-a` lists only the running containers.
            var name = row.TryGetProperty("Names", out var n) ? n.GetString()?.Split(',')[0] : null;   // older versions join names
            if (name is null || !SafeName().IsMatch(name))
                continue;
            if (++count > MaxEach)
                break;

            var image = row.TryGetProperty("Image", out var im) ? im.GetString() : null;
            var status = row.TryGetProperty("Status", out var st) ? st.GetString() : null;

            // Identity carries the container name, lower-cased, so two containers differing only in case don't end up
            // sharing one file on a case-insensitive filesystem.
            yield return new SessionProfile(
                id: "docker-" + name.ToLowerInvariant(), name: name,
                description: string.Join(" · ", new[] { image, status }.Where(x => !string.IsNullOrEmpty(x))),
                icon: "docker",
                commandLine: $"docker exec -it {name} {BestShell}", source: "docker",
                tags: LooksLikeProduction().IsMatch(name) ? new[] { "prod" } : null);
        }
    }

    public static IEnumerable<SessionProfile> Pods(Runner run)
    {
        // The current context only: enumerating every context on the machine would be slow and would list the staging and
        // production clusters the user didn't ask about.
        var context = run(Kubectl, CurrentContext)?.Trim();
        if (string.IsNullOrEmpty(context))
            yield break;
        // Name the context explicitly on the call, which also keeps the ids below consistent with the command that connects.
        if (!SafeName().IsMatch(context))
            yield break;                                                             // `context` is interpolated unquoted
        var json = run(Kubectl, "--context", context, "get", "pods", "--all-namespaces", "--field-selector=status.phase=Running", "-o", "json");
        if (json is null)
            yield break;

        JsonElement items;
        try
        {
            items = JsonElement.Parse(json).GetProperty(PodFields.Items);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            yield break;
        }

        var production = LooksLikeProduction().IsMatch(context);
        var count = 0;
        foreach (var item in items.EnumerateArray())
        {
            if (!item.TryGetProperty(PodFields.Metadata, out var metadata))
                continue;
            var name = metadata.TryGetProperty(PodFields.Name, out var nm) ? nm.GetString() : null;
            var @namespace = metadata.TryGetProperty(PodFields.Namespace, out var ns) ? ns.GetString() : PodFields.DefaultNamespace;
            if (name is null || @namespace is null || !SafeName().IsMatch(name) || !SafeName().IsMatch(@namespace))
                continue;
            if (++count > MaxEach)
                break;

            // Namespace and cluster in the id, so pods with the same name in two places, or a context change, never collide.
            yield return new SessionProfile(
                id: ("k8s-" + $"{context}-{@namespace}-{name}").ToLowerInvariant(), name: name,
                description: $"{@namespace} · {context}",
                icon: "k8s",
                commandLine: $"kubectl --context {context} -n {@namespace} exec -it {name} -- {BestShell}", source: "k8s",
                tags: production ? new[] { "prod" } : null);
        }
    }

    private const string Kubectl = "kubectl";
    private static readonly string[] CurrentContext = { "config", "current-context" };
}
