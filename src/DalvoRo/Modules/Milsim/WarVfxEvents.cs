using System;
using System.Collections.Generic;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Ids always have bit 63 set, so none is 0, and bit 0 marks an impact. A first Next(true) gives
/// 0x8000000000000003, then Next(false) gives 0x8000000000000004.
/// </summary>
internal sealed class WarVfxEventSequence
{
    private ulong _next;

    internal ulong Next(bool impact)
    {
        // The sequence cannot overflow in human time; failing loudly here is safer than wrapping.
        if (_next == 0x3fffffffffffffff) throw new InvalidOperationException("VFX event sequence exhausted");
        return 0x8000000000000000UL | (++_next << 1) | (impact ? 1UL : 0UL);
    }
}

/// <summary>
/// Hands out one id per impact contact and per blast, so repeated reports of the same event share
/// an id.
/// </summary>
internal sealed class WarVfxEventTracker
{
    private readonly WarVfxEventSequence _ids = new();
    private readonly Dictionary<(nint Attack, float X, float Y, float Z), (ulong Id, bool Done)> _contacts = new();
    private readonly Dictionary<int, (float X, float Y, float Z, float At, ulong Id)> _blasts = new();
    private int _frame = -1;

    internal void Reset()
    {
        _contacts.Clear(); _blasts.Clear(); _frame = -1;
    }

    internal ulong ImpactId(nint attack, int frame, float x, float y, float z)
    {
        // Contacts are only remembered for the current frame.
        if (frame != _frame) { _frame = frame; _contacts.Clear(); }
        if (_contacts.TryGetValue((attack, x, y, z), out var known)) return known.Id;
        if (_contacts.Count >= 512) return 0; // Drop new contacts rather than grow without bound.
        ulong id = _ids.Next(true);
        _contacts.Add((attack, x, y, z), (id, false));
        return id;
    }

    /// <summary>
    /// True only the first time a contact is claimed in its frame. The id is still set when false,
    /// except 0 when the contact table was full.
    /// </summary>
    internal bool Impact(nint attack, int frame, float x, float y, float z, out ulong id)
    {
        id = ImpactId(attack, frame, x, y, z);
        if (id == 0) return false;
        var key = (attack, x, y, z);
        if (_contacts[key].Done) return false;
        _contacts[key] = (id, true);
        return true;
    }

    internal bool Explosion(int source, float now, float x, float y, float z, out ulong id,
        ulong authoritativeId = 0)
    {
        // Source 0 is never remembered, so such blasts always get a new id. Within 0.2 s and 0.1 m
        // (0.01 squared) of a source's previous blast, the earlier id comes back, unless a
        // different authoritative id arrives.
        if (source != 0 && _blasts.TryGetValue(source, out var previous))
        {
            float dx = x - previous.X, dy = y - previous.Y, dz = z - previous.Z;
            if ((authoritativeId == 0 || authoritativeId == previous.Id) && now - previous.At < .2f
                && dx * dx + dy * dy + dz * dz < 0.01f)
            {
                id = previous.Id;
                return false;
            }
        }
        // An authoritative id is used as given; otherwise a new local id is drawn.
        id = authoritativeId != 0 ? authoritativeId : _ids.Next(false);
        if (_blasts.Count >= 2048) _blasts.Clear(); // A runaway scene or hostile source cannot leak.
        if (source != 0) _blasts[source] = (x, y, z, now, id);
        return true;
    }
}
