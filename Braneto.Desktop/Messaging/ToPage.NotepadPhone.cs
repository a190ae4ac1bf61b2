using System.Collections.Generic;
using Braneto.Desktop.Phone;

namespace Braneto.Desktop.Messaging;

internal static partial class ToPage
{
    /// <summary>Answer for notepad:save - where it was saved, or the error that stopped it.</summary>
    internal sealed partial record NotepadSaved : IHostMessage;

    /// <summary>Answer for notepad:read - the file's text (or an error).</summary>
    internal sealed record NotepadOpened(string RequestId, string Path, string Text = null, string Error = null) : IHostMessage
    {
        /// <summary>
        /// Static, so it is not an instance member and plays no part in the record's equality or
        /// ToString. Every NotepadOpened carries this one name.
        /// </summary>
        public static string Type => "notepad:opened";
    }

    /// <summary>Whether phone access is running, its addresses, any error and the known devices.</summary>
    internal sealed record PhoneStatus(
        bool Running,
        string SetupUrl,
        string AppUrl,
        string Error,
        IReadOnlyList<PhoneDevice> Devices,
        string Computer = null) : IHostMessage
    {
        /// <summary>
        /// Computer defaults to null, so a status can be built from the first five values alone.
        /// </summary>
        public static string Type => "phone:status";
    }

    /// <summary>A fresh pairing code while a phone is being paired.</summary>
    internal sealed record PhonePairing(string Code) : IHostMessage
    {
        public static string Type => "phone:pairing";
    }

    /// <summary>How the last test ping went — how many were sent, or the error.</summary>
    internal sealed record PhoneTested(int Sent, string Error) : IHostMessage
    {
        public static string Type => "phone:tested";
    }

    /// <summary>The size a phone reports for a panel — columns and rows at Id, its name and address, and whether it is a computer.</summary>
    internal sealed record PhoneSize(string Id, int? Cols, int? Rows, string Name, string Address, bool Computer = false) : IHostMessage
    {
        /// <summary>
        /// Cols and Rows are nullable, so a size can arrive with a name and address but no columns
        /// or rows. Computer is false when not given.
        /// </summary>
        public static string Type => "phone:size";
    }

    /// <summary>A phone's clipboard for a panel.</summary>
    internal sealed record PhoneClip(string Pane, string Id) : IHostMessage
    {
        public static string Type => "phone:clip";
    }

    /// <summary>What someone typed on a phone, for the panel's terminal.</summary>
    internal sealed record PhoneTyped(string Id, string Data) : IHostMessage
    {
        public static string Type => "phone:typed";
    }

    /// <summary>Who's looking at this panel from another device — names only.</summary>
    internal sealed partial record PhoneViewers(string Id, IReadOnlyList<string> Names) : IHostMessage
    {
        public static string Type => "phone:viewers";
    }
}
