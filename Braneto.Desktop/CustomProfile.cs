using System;
using System.Collections.Generic;

namespace Braneto.Desktop;

/// <summary>A shell launch profile that came from settings rather than from discovery.</summary>
internal sealed record CustomProfile(
    string Id,
    string Name,
    string CommandLine,
    string? WorkingDirectory = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    IReadOnlyList<string>? Tags = null,
    string Icon = "custom");
