/*
 * Declares the records for messages that come from the page: phone removal, alerts, withdrawals,
 * state and tests, plus git-view snapshot, restore and backup requests. Each record implements
 * IPageMessage and exposes a static Type string naming its message kind, so the kind can be read
 * without an instance. Every positional parameter has a default, so each record can be built with
 * no arguments.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    internal sealed partial record PhoneTakeBack : IPageMessage;

    internal sealed record PhoneRemove(string? Device = null) : IPageMessage
    {
        public static string Type => "phone:remove";
    }

    /// <summary>
    /// Id defaults to an empty string rather than null, as in PhoneWithdraw; the other text fields
    /// may be null.
    /// </summary>
    internal sealed record PhoneAlert(
        string Id = "",
        string? State = null,
        string? Title = null,
        string? Body = null,
        bool InFront = false
    ) : IPageMessage
    {
        public static string Type => "phone:alert";
    }

    internal sealed record PhoneWithdraw(string Id = "") : IPageMessage
    {
        public static string Type => "phone:withdraw";
    }

    /// <summary>
    /// A defaulted JsonElement has ValueKind Undefined, which is distinct from a JSON null value.
    /// </summary>
    internal sealed record PhoneState(JsonElement State = default) : IPageMessage
    {
        public static string Type => "phone:state";
    }

    internal sealed record PhoneTest : IPageMessage
    {
        public static string Type => "phone:test";
    }

    internal sealed record GitViewSnapshot(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null,
        string? Reason = null
    ) : IPageMessage
    {
        public static string Type => "gitview:snapshot";
    }

    internal sealed record GitViewSnapshots(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null
    ) : IPageMessage
    {
        public static string Type => "gitview:snapshots";
    }

    /// <summary>
    /// Paths may be null, which is distinct from an empty list.
    /// </summary>
    internal sealed record GitViewSnapshotRestore(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null,
        string? Id = null,
        IReadOnlyList<string>? Paths = null
    ) : IPageMessage
    {
        public static string Type => "gitview:snapshotRestore";
    }

    internal sealed partial record GitViewBackups(
        string? RequestId = null,
        string? Remote = null,
        string? Root = null
    ) : IPageMessage
    {
        public static string Type => "gitview:backups";
    }
}
