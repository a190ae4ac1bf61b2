using System.Text.Json;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Messages sent from the page.
/// </summary>
internal static partial class FromPage
{
    /// <summary>Terminal session management.</summary>
#if LEFT_OUT // a copy: FromPage.PcManage is built from PcManage.cs
    internal sealed partial record PcManage(string RequestId, string Id, JsonElement Args) : IPageMessage;
#endif
    internal sealed record PcRemove(string Id = "") : IPageMessage
    {
        public static string Type => "pc:remove";
    }
    internal sealed record PcWatch(string Id = "", string Tab = "", string Pane = "", int Cols = 0, int Rows = 0) : IPageMessage
    {
        public static string Type => "pc:watch";
    }
    internal sealed record PcUnwatch(string Tab = "") : IPageMessage
    {
        public static string Type => "pc:unwatch";
    }
    internal sealed record PcInput(string Tab = "", string Data = "") : IPageMessage
    {
        public static string Type => "pc:input";
    }
    internal sealed record PcRefresh(string Tab = "") : IPageMessage
    {
        public static string Type => "pc:refresh";
    }
    internal sealed record PcSize(string Tab = "", int Cols = 0, int Rows = 0) : IPageMessage
    {
        public static string Type => "pc:size";
    }
    /// <summary>Schedule run management.</summary>
    internal sealed record ScheduleRun(string RunId = "", string? Profile = null, string? Cwd = null, string Command = "", int LimitSeconds = 0, bool Ask = false) : IPageMessage
    {
        public static string Type => "schedule:run";
    }
    internal sealed record ScheduleStop(string RunId = "") : IPageMessage
    {
        public static string Type => "schedule:stop";
    }
    internal sealed record ScheduleKeep(string RunId = "", string Output = "") : IPageMessage
    {
        public static string Type => "schedule:keep";
    }
#if LEFT_OUT // a copy: FromPage.ScheduleSaveFile is built from FromPage.Schedules.cs
    internal sealed partial record ScheduleSaveFile(string RunId = "", string Path = "", string Text = "") : IPageMessage;
#endif
}
