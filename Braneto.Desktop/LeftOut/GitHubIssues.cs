using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braneto.Desktop;

/// <summary>A job inside a GitHub Actions run.</summary>
internal sealed record GitHubJob(long Id, string Name, string Status, string? Conclusion, string Url, string FailedStep);

/// <summary>The failed output of a GitHub Actions run.</summary>
internal sealed record GitHubFailedLog(string Text, string Url, bool Cut);
