/*
 * Follows a casting flag across Step calls and says when a bar swap should begin, keep holding or
 * abort. The first call only records the starting state. Begin fires only when casting turns on;
 * any change during a run returns Abort, and Finish ends a run from outside.
 */
namespace WaterTD.Game
{
    public sealed class BarSwap
    {
        public enum Say { Steady, Begin, Hold, Abort }

        private bool known;
        private bool shown;
        private bool running;

        public bool Running => running;

        public Say Step(bool casting)
        {
            if (!known)
            {
                known = true;
                shown = casting;
                return Say.Steady;
            }
            if (running)
            {
                if (casting == shown) return Say.Hold;
                running = false;
                shown = casting;
                return Say.Abort;
            }
            if (casting == shown) return Say.Steady;
            shown = casting;
            if (!casting) return Say.Steady;
            running = true;
            return Say.Begin;
        }

        public void Finish() => running = false;
    }
}
