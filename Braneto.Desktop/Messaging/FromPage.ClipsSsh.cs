using System;
using System.Text.Json;
namespace Braneto.Desktop.Messaging;

/// <summary>inbound messages from the Web UI page (mirrors <c>ui/src/app-types.ts</c>). <see cref="IPageMessage.Type"/> strings match the TS side and must not drift.</summary>
internal static partial class FromPage {

#if LEFT_OUT // a copy: FromPage.ClipCopied is built from FromPage.ActionsAgents.cs
    internal sealed partial record ClipCopied : IPageMessage {
        public static new string Type => "clip:copied"; }
#endif

    /// <summary>Snapshot request; Web UI re-renders immediately.</summary>
    internal sealed record ClipList : IPageMessage {
        public static new string Type => "clip:list"; }

    /// <summary>Toggle sticky flag.</summary>
    internal sealed record ClipPin(string Id = "", bool Pinned = true) : IPageMessage {
        public static new string Type => "clip:pin"; }

    /// <summary>Remove a single entry from the store.</summary>
    internal sealed record ClipForget(string Id = "") : IPageMessage {
        public static new string Type => "clip:forget"; }

    /// <summary>Drop every unpinned entry.</summary>
    internal sealed record ClipClear : IPageMessage {
        public static new string Type => "clip:clear"; }

    /// <summary>Open the file/folder referenced by file entry <c>Id</c> through the default app.</summary>
    internal sealed record ClipOpen(string Id = "") : IPageMessage {
        public static new string Type => "clip:open"; }

    /// <summary>paste entry <c>Id</c> to the focused terminal tab. <c>As</c> = "text" | "path".</summary>
    internal sealed record ClipTake(string? RequestId = null, string Id = "", string As = "text") : IPageMessage {
        public static new string Type => "clip:take"; }

    internal sealed record CompactWatch(string Id = "", string? Session = null, string? Agent = null) : IPageMessage {
        public static new string Type => "compact:watch"; }

    /// <summary>resolve a picked directory into a relative-path suggestion list</summary>
    internal sealed record CompactFiles(string? RequestId = null, string? Dir = null, string? Text = null) : IPageMessage {
        public static new string Type => "compact:files"; }

    internal sealed record SshImport : IPageMessage {
        public static new string Type => "ssh:import"; }

    internal sealed record SshPassword(string? Connection = null, string? User = null, string? Password = null) : IPageMessage {
        public static new string Type => "ssh:password"; }

    internal sealed record SshPasswordForget(string? Connection = null) : IPageMessage {
        public static new string Type => "ssh:passwordForget"; }

    internal sealed record SshStatus : IPageMessage {
        public static new string Type => "ssh:status"; }

    internal sealed partial record SshKnown : IPageMessage {
        public static new string Type => "ssh:known"; }

}
