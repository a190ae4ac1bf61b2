using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Features;

// What a pane has heard, kept for the next time it is told about, oldest first.
internal sealed class CompactLog
{
    private readonly Dictionary<string, CompactLine> _lines = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _order = [];
    private readonly List<string> _changed = [];
    private readonly HashSet<string> _changedKeys = new(StringComparer.Ordinal);

    public int Count => _lines.Count;

    public void Put(CompactLine line)
    {
        if (!_lines.ContainsKey(line.Key))
        {
            _order.AddLast(line.Key);

            if (_order.Count > CompactLimits.MaxLines && _order.First is { Value: { } oldest } head)
            {
                _lines.Remove(oldest);
                _order.RemoveFirst();
            }
        }
        _lines[line.Key] = line;
        if (_changedKeys.Add(line.Key)) _changed.Add(line.Key);
    }

    public CompactLine? Find(string key) => _lines.GetValueOrDefault(key);

    public IReadOnlyList<CompactLine> All() => _order.Select(k => _lines[k]).ToList();

    /// The lines put or changed since TakeChanged last ran, in the order they
    /// first changed, and nothing else.
    public IReadOnlyList<CompactLine> TakeChanged()
    {
        var changed = _changed.Where(_lines.ContainsKey).Select(k => _lines[k]).ToList();
        _changed.Clear();
        _changedKeys.Clear();
        return changed;
    }

    /// What has been sent is not changed, however often it is read. Used when
    /// what is sent is everything, so that it is not sent twice.
    public void ClearChanged()
    {
        _changed.Clear();
        _changedKeys.Clear();
    }
}
