using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;

namespace Braneto.Desktop.Services;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Runs a program and collects what it printed, and when it finished.</summary>
internal interface IProcessRunner
{
    ProcessResult Run(ProcessRequest request);

    /// <summary>The asynchronous shape of <see cref="Run"/>.</summary>
    Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken cancel = default);
}
