using System;
using UnityEngine;

namespace WaterTD.Buildables {
    /// <summary>The click-to-place session: a first click places; kinds that need a second
    /// click open an aim session, and the second click commits it or comes back refused.</summary>
    public class PlacementFlow {
        readonly Func<BuildableDefinition, SpecKind, Vector2, Buildable> tryPlace;
        readonly Action<Buildable> discard;
        public Action<AimSession> Opened; // raised when an aim session opens

        public PlacementFlow(Func<BuildableDefinition, SpecKind, Vector2, Buildable> tryPlace,
                             Action<Buildable> discard) {
            this.tryPlace = tryPlace;
            this.discard = discard;
        }

        public AimSession Aiming { get; private set; }
        public Action<string> Refused;

        /// <summary>Ends the aim session without discarding its target.</summary>
        public void Lock() => Aiming = null;

        /// <summary>A click at a world point: commits an open aim session, or places anew.
        /// True when a placement is complete.</summary>
        public bool Click(BuildableDefinition def, SpecKind spec, Vector2 world) {
            if (Aiming != null) {
                // A refused click leaves the session open so the player can try another point.
                string refusal = Aiming.Refusal(world);
                if (refusal != null) {
                    Refused?.Invoke(refusal);
                    return false;
                }
                // When the session does not accept the click, it stays open and nothing is
                // complete.
                if (!Aiming.Click(world)) return false;
                // Lock rather than Cancel, because the aimed placement has been committed and must
                // be kept.
                Lock();
                return true;
            }
            var placed = tryPlace(def, spec, world);
            if (placed == null) return false;
            // The placement already exists while it is being aimed; it only counts as complete on
            // the second click.
            if (BuildRules.NeedsSecondClick(def.kind)) {
                Aiming = new AimSession(placed);
                Opened?.Invoke(Aiming);
                return false;
            }
            return true;
        }

        /// <summary>Follows the pointer; a session whose target is gone ends.</summary>
        public void Tick(Vector2 mouseWorld) {
            // A session whose target is gone ends without calling discard.
            if (Aiming != null && !Aiming.Alive) {
                Aiming = null;
                return;
            }
            Aiming?.Tick(mouseWorld);
        }

        /// <summary>Discards the aimed placement, if still alive, and ends the session.</summary>
        public bool Cancel() {
            if (Aiming == null) return false;
            // Only a live target is discarded; the session ends either way.
            if (Aiming.Alive) discard(Aiming.Target);
            Aiming = null;
            return true;
        }
    }
}
