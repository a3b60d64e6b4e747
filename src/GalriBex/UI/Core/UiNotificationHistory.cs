/*
 * Holds up to 64 notifications, newest first, keyed so a repeated key is ignored rather than
 * re-added or moved to the front. Read clears Actionable in place, and Snapshot returns a new list
 * of the same objects, so a later Read also changes entries already handed out.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalriBex.UI.Core
{
    public sealed class UiNotificationHistory
    {
        private readonly List<KeyValuePair<string, UiNotificationSnapshot>> entries =
            new List<KeyValuePair<string, UiNotificationSnapshot>>();

        public void Add(string key, string title, string detail,
            string kind = "NOTICE", UiAction action = null)
        {
            if (entries.Any(e => e.Key == key)) return;
            entries.Insert(0, new KeyValuePair<string, UiNotificationSnapshot>(key,
                new UiNotificationSnapshot
                {
                    Title = title,
                    Detail = detail,
                    Kind = kind,
                    Actionable = true,
                    Action = action ?? UiAction.None
                }));
            // The last element is the oldest.
            if (entries.Count > 64) entries.RemoveAt(entries.Count - 1);
        }

        public void Read()
        {
            foreach (KeyValuePair<string, UiNotificationSnapshot> entry in entries)
                entry.Value.Actionable = false;
        }

        public List<UiNotificationSnapshot> Snapshot()
            => entries.Select(e => e.Value).ToList();
    }
}
