using System.Collections.Generic;
using UnityEngine;
using WaterTD.Localization;

namespace WaterTD.Game
{
    /// <summary>
    /// THE rules for character speech, and nothing else - no UI, timer or game state.
    /// It stores what is currently on screen and answers whether a speaker may say a
    /// line at a place right now: at most four on screen, a cooldown between one
    /// speaker's lines, no two bubbles covering each other. The clock is a parameter.
    /// </summary>
    public sealed class BubbleRules
    {
        public const int MaxOnScreen = 4;
        public const float Cooldown = 2.2f;
        public const float Life = 1.8f;

        public struct Said { public int Who; public string Id; public Vector2 At; public float Until; public bool Forced; }
        readonly List<Said> live = new();
        readonly Dictionary<int, float> lastSaid = new();
        readonly HashSet<string> ids = new();

        /// <summary>What is on screen right now.</summary>
        public IReadOnlyList<Said> Live => live;
        /// <summary>
        /// Rebuilt after every change to live. Forced lines may repeat an id, and the set holds it
        /// once.
        /// </summary>
        public ICollection<string> OnScreen => ids;
        public static Vector2 Clear(Language l) => l switch
        {
            Language.English => new Vector2(5f, 2f),
            _ => new Vector2(7f, 2.25f),
        };

        public void Expire(float now)
        {
            int keep = 0;
            for (int i = 0; i < live.Count; i++)
            {
                var s = live[i];
                // A bubble is gone once now reaches Until.
                if (!(s.Until <= now)) live[keep++] = s;
            }
            live.RemoveRange(keep, live.Count - keep);
            RebuildIds();
        }

        /// <remarks>
        /// A forced bubble pushes aside the ordinary ones it now covers; otherwise the
        /// moving bubble itself is dropped.
        /// </remarks>
        public void Move(int who, Vector2 at)
        {
            int mine = -1;
            for (int i = 0; i < live.Count; i++) if (live[i].Who == who) { mine = i; break; }
            if (mine < 0) return;
            var s = live[mine]; s.At = at; live[mine] = s;
            bool overlapped = false;
            // Walks backwards so removals do not skip entries. mine is shifted when an earlier
            // entry goes, so it still indexes the mover.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                if (i == mine || !Covers(live[i].At, at)) continue;
                if (s.Forced && !live[i].Forced) { live.RemoveAt(i); if (i < mine) mine--; overlapped = true; }
                else { live.RemoveAt(mine); overlapped = true; break; }
            }
            if (overlapped) RebuildIds();
        }

        public void Forget(int who)
        {
            int keep = 0;
            for (int i = 0; i < live.Count; i++)
            {
                var s = live[i];
                if (s.Who != who) live[keep++] = s;
            }
            live.RemoveRange(keep, live.Count - keep);
            RebuildIds();
        }

        /// <remarks>
        /// Ordinary speech needs a free place, the speaker's cooldown spent and neither
        /// the same line nor an overlap on screen. Forced speech evicts the speaker's own
        /// bubble and any bubble it covers.
        /// </remarks>
        public bool TrySay(int who, string id, Vector2 at, float now, bool force = false)
        {
            if (id == null) return false;
            // Forced speech skips the cap, the cooldown and the same-line check.
            if (force) live.RemoveAll(s => s.Who == who || Covers(s.At, at));
            else
            {
                if (live.Count >= MaxOnScreen) return false;
                if (lastSaid.TryGetValue(who, out float t) && now - t < Cooldown) return false;
                foreach (var s in live) if (s.Who == who || s.Id == id || Covers(s.At, at)) return false;
            }
            // Only forced speech can get here at the cap. It then drops the oldest bubble.
            if (live.Count >= MaxOnScreen) live.RemoveAt(0);
            live.Add(new Said { Who = who, Id = id, At = at, Until = now + Life, Forced = force });
            // Forced lines restart the cooldown too. Forget never clears this.
            lastSaid[who] = now;
            RebuildIds();
            return true;
        }

        void RebuildIds()
        {
            ids.Clear();
            foreach (var s in live) ids.Add(s.Id);
        }

        static bool Covers(Vector2 a, Vector2 b)
        {
            // The clear zone follows the current language. In English two bubbles cover each other
            // when under 5 apart in x and under 2 in y; exactly 5 apart does not count.
            var c = Clear(Loc.Current);
            return Mathf.Abs(a.x - b.x) < c.x && Mathf.Abs(a.y - b.y) < c.y;
        }
    }
}
