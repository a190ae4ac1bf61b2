using System.Text;

namespace Braneto.Shared;

/// <summary>The encoding of what the programs write for others to read: UTF-8 without a byte order mark.</summary>
internal static class Utf8Output
{
    public static readonly Encoding Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
}
