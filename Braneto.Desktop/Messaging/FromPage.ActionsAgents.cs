/*
 * Declares the messages the page can send to the desktop side, grouped by feature: running
 * actions, agent rules, remote tunnels, limits, Codex models, API results and clipboard copies.
 * Each record pairs its payload fields with a static Type string that names its wire kind. Because
 * Type is static, it stays out of the record's constructor, equality and ToString. Every payload
 * parameter has a default, so each record can be built with no arguments.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Messages sent from React page to Native Desktop.
/// The static <c>Type</c> property of each message names its wire kind.
/// </summary>
internal static partial class FromPage
{
    // ---- Actions ----
    internal sealed record ActionRun(string? Id = null, string? Selection = null, string? Folder = null, int? Port = null, string? Image = null) : IPageMessage
    {
        /// <summary>
        /// Wire kinds join a feature prefix and an action name with a colon, as in action:run.
        /// </summary>
        public static string Type => "action:run";
    }
    /// <summary>
    /// This message has no payload, so its kind alone carries the request.
    /// </summary>
    internal sealed record ActionDefaults : IPageMessage
    {
        public static string Type => "action:defaults";
    }

    // ---- Agent rules ----
    internal sealed record AgentRulesRead(string? Folder = null) : IPageMessage
    {
        public static string Type => "agentRules:read";
    }
    internal sealed record AgentRulesCopy(string? Folder = null, IReadOnlyList<AgentRuleChoice>? Rules = null) : IPageMessage
    {
        public static string Type => "agentRules:copy";
    }

    // ---- Remote tunnels ----
    internal sealed record RemoteHook(string Id = "", string? Event = null, string? Payload = null) : IPageMessage
    {
        public static string Type => "remote:hook";
    }
    /// <summary>
    /// Id is declared non-nullable and defaults to an empty string, where the optional fields
    /// default to null.
    /// </summary>
    internal sealed record RemoteInstall(string Id = "") : IPageMessage
    {
        public static string Type => "remote:install";
    }
    internal sealed record RemoteRemove(string Id = "") : IPageMessage
    {
        public static string Type => "remote:remove";
    }

    // ---- Limits ----
    internal sealed record LimitsRefresh(string? Agent = null) : IPageMessage
    {
        public static string Type => "limits:refresh";
    }

    // ---- Codex models ----
    internal sealed record CodexModelsAsk : IPageMessage
    {
        public static string Type => "codex:models";
    }

    // ---- API results ----
    internal sealed record ApiResult(string? RequestId = null, JsonElement? Result = null, string? Error = null) : IPageMessage
    {
        /// <summary>
        /// Result is a nullable JsonElement, so a result of any JSON shape can be carried, with
        /// Error beside it as plain text.
        /// </summary>
        public static string Type => "api:result";
    }

    // ---- Clipboard ----
    internal sealed partial record ClipCopied(string Text = "", string Source = "", string? Kind = null) : IPageMessage
    {
        public static string Type => "clip:copied";
    }
}
