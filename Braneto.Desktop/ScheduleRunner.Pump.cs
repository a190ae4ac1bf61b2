using System.Text;
using Braneto.Pty;

namespace Braneto.Desktop;

internal sealed partial class ScheduleRunner
{
    const int ReadSize = 16 * 1024;

    /// <summary>Reads what the command prints into <paramref name="output"/> until the PTY closes. One decoder
    /// for the whole run: a read can end in the middle of a character.</summary>
    static void Pump(IPty pty, ScheduleOutput output)
    {
        Decoder decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[ReadSize];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(ReadSize)];
        try
        {
            int count;
            while ((count = pty.Output.Read(bytes, 0, bytes.Length)) > 0)
            {
                int decoded = decoder.GetChars(bytes, 0, count, chars, 0);
                if (decoded > 0) output.Add(new string(chars, 0, decoded));
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // The PTY closed under the read: the command ended, or it was stopped.
        }
    }
}
