/*
 * Replay filter that accepts a request only if its sequence is positive and above the sender's
 * last accepted one. A change of context clears the history, and new senders are refused once 128
 * are tracked.
 */
using System.Collections.Generic;

namespace DalvoRo.Modules.FusionSync;

internal sealed class RequestSequenceLedger
{
    private readonly Dictionary<ulong, long> _last = new();
    private string _context;

    internal bool Accept(string context, ulong sender, long sequence)
    {
        if (context != _context) { _last.Clear(); _context = context; }
        if (sender == 0 || sequence <= 0 || _last.TryGetValue(sender, out long last) && sequence <= last || !_last.ContainsKey(sender) && _last.Count >= 128) return false;
        _last[sender] = sequence; return true;
    }

    internal void Reset() { _last.Clear(); _context = null; }
}
