using static Braneto.Desktop.Messaging.FromPage;

namespace Braneto.Desktop.Features;

internal sealed partial class ScheduleHandler
{
    // A run's result goes into the file its task names, after what the file already holds. A file that can't be written is
    // logged, and the run stays as it was.
    private static void SaveFile(ScheduleSaveFile message) =>
        Guarded(() => ReportFiles.Save(ReportFiles.Resolve(message.Path), message.Text));
}
