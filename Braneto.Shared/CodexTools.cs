/*
 * Holds the tool name "apply_patch" as a shared constant.
 */
namespace Braneto.Shared;

internal static class CodexTools
{
    public const string ApplyPatch = "apply_patch";
}
