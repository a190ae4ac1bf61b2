namespace Braneto.Shared;

/// <summary>The names the app's pipe goes by, as the <c>braneto</c> program looks for them.</summary>
internal static class PipeNames
{
    public const string Prefix = "braneto-";

    /// <summary>The pipe of the window whose process this is.</summary>
    public static string ForProcess(int pid) => Prefix + pid;
}
