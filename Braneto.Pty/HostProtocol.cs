/*
 * Defines every request the host sends the helper as one polymorphic record hierarchy, so
 * System.Text.Json writes and reads each case as a single object whose "op" field names which
 * nested record it is.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braneto.Pty {

  /// <summary>One request from host to helper, discriminated on "op".</summary>
  [JsonPolymorphic(TypeDiscriminatorPropertyName = "op")]
  [JsonDerivedType(typeof(HostRequest.Hello),    "hello")]
  [JsonDerivedType(typeof(HostRequest.Start),    "start")]
  [JsonDerivedType(typeof(HostRequest.Attach),   "attach")]
  [JsonDerivedType(typeof(HostRequest.Input),    "input")]
  [JsonDerivedType(typeof(HostRequest.Resize),   "resize")]
  [JsonDerivedType(typeof(HostRequest.Kill),     "kill")]
  [JsonDerivedType(typeof(HostRequest.Shutdown), "shutdown")]
  public abstract record HostRequest {
    public sealed record Hello(int V) : HostRequest;
    /// <summary>
    /// Cwd is the only nullable member among these requests.
    /// </summary>
    public sealed record Start(string Id, string Cmd, int Cols, int Rows, string? Cwd, IReadOnlyDictionary<string, string> Env) : HostRequest;
    public sealed record Attach(string Id) : HostRequest;
    /// <summary>
    /// The payload travels under the key "d", overriding any naming policy the serializer options
    /// apply to other properties.
    /// </summary>
    public sealed record Input(string Id, [property: JsonPropertyName("d")] string Data) : HostRequest;
    public sealed record Resize(string Id, int Cols, int Rows) : HostRequest;
    public sealed record Kill(string Id) : HostRequest;
    /// <summary>
    /// Has no fields, so its JSON holds only the "op" discriminator.
    /// </summary>
    public sealed record Shutdown() : HostRequest;
  }
}
