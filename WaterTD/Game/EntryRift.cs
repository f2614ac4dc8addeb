using UnityEngine;

namespace WaterTD.Game
{
    // The entry portal's seal: a boil on the sea beside the entry zone that
    // idles while the base waits, shivers in the last second before a drop,
    // pours while a drop feeds and dies down once the portal is spent. Each
    // drop's arrival and each countdown tick send a short surge. This class
    // only sets the boil's values; SeaSky draws it.
    public class EntryRift : MonoBehaviour
    {
        public enum Phase { Idle, Wake, Pour, Spent }

        // How far past the map's edge the seal sits.
        public const float Standoff = 3.5f;
        public const int FinalSeconds = 3;

        Vector2 zoneCentre, zoneSize, outward;
        float length;
        SeaSky.Boil boil;
        Phase lastPhase;
        float phaseSince, spentAt = -1f;
        int lastLit = -1;

        // The surge a drop's arrival or a countdown tick sends out, fading
        // over this many seconds.
        public const float SurgeSeconds = 0.35f;
        float surge;
        bool ended, wasFeeding;

        // The last stretch before a drop in which the seal shivers.
        public const float ShiverSeconds = 1f;

        // Where the seal sits for an entry zone: on the side of the map the
        // zone is nearest, past the map's edge by the standoff, facing out.
        public static void Anchor(Vector2 zoneCentre, Vector2 zoneSize,
                                  Vector2 mapHalf, Vector2 baseCentre,
                                  out Vector2 position, out Vector2 outward)
        {
            var fromBase = zoneCentre - baseCentre;
            // Nearness to each wall as a share of the half-size, with the map centred on the
            // origin. For example, a zone at x 18 of 20 (0.9) and y 5 of 15 (0.33) goes to the
            // side wall.
            float dx = Mathf.Abs(zoneCentre.x) / Mathf.Max(mapHalf.x, 0.001f);
            float dy = Mathf.Abs(zoneCentre.y) / Mathf.Max(mapHalf.y, 0.001f);
            // Ties go to the left or right wall.
            outward = dx >= dy
                ? new Vector2(Side(zoneCentre.x, fromBase.x), 0f)
                : new Vector2(0f, Side(zoneCentre.y, fromBase.y));
            float wallH = outward.x != 0f ? mapHalf.x : mapHalf.y;
            var wall = outward.x != 0f ? new Vector2(zoneCentre.x, 0f)
                                       : new Vector2(0f, zoneCentre.y);
            // tangent keeps the zone's place along the wall. For example, zone (18, 5), outward
            // (1, 0) and half 20 give position (23.5, 5).
            var tangent = zoneCentre - wall;
            position = tangent + outward * (wallH + Standoff);
        }

        static float Side(float zone, float fromBase)
        {
            // A zone on the centre line takes the direction from the base to the zone, and +1 if
            // that is zero too.
            if (Mathf.Abs(zone) > 0.0001f) return Mathf.Sign(zone);
            return Mathf.Abs(fromBase) > 0.0001f ? Mathf.Sign(fromBase) : 1f;
        }

        /// <summary>
        /// Whole seconds left, rounded up and held to 0–3: 2.1 s gives 3, and 0 or less gives 0.
        /// </summary>
        public static int BeatsLeft(float secondsLeft)
            => Mathf.Clamp(Mathf.CeilToInt(secondsLeft), 0, FinalSeconds);

        public float Lava
        {
            get => boil == null ? 0f : boil.lava;
            set { if (boil != null) boil.lava = Mathf.Clamp01(value); }
        }

        public bool Balls
        {
            get => boil != null && boil.balls;
            set { if (boil != null) boil.balls = value; }
        }

        public Phase CurrentPhase => lastPhase;

        public void Seal() => FadeOut(1.5f);
        public void Dim() => FadeOut(2f);

        void FadeOut(float seconds)
        {
            ended = true;
            var b = boil;
            if (b == null) return;
            float from = b.fade;
            // The fade starts from the current value, so a seal fading part-way still ends at 0.
            Tween.Run(seconds, k => b.fade = from * (1f - k), Ease.InOutSine);
        }

        // The seal's own marked area, centred a little out past its position.
        public Bounds MarkBounds
        {
            get
            {
                // For example, length 8 facing (1, 0) gives a centre 0.64 out and a box 3.6 across
                // by 8 along the wall.
                float half = length * 0.5f;
                Vector2 centre = (Vector2)transform.position
                               + outward * (0.16f * half);
                var across = new Vector2(-outward.y, outward.x);
                var radius = new Vector2(
                    Mathf.Abs(across.x) * half + Mathf.Abs(outward.x) * 0.45f * half,
                    Mathf.Abs(across.y) * half + Mathf.Abs(outward.y) * 0.45f * half);
                return new Bounds((Vector3)centre, new Vector3(radius.x * 2f, radius.y * 2f, 0f));
            }
        }

        // The entry zone's box in world space.
        public Bounds MouthBounds => new Bounds(
            new Vector3(zoneCentre.x, zoneCentre.y, 0f), new Vector3(zoneSize.x, zoneSize.y, 0f));

        public static EntryRift Create(Transform parent, Vector2 zoneCentre, Vector2 zoneSize,
                                       Vector2 mapHalf, Vector2 baseCentre)
        {
            Anchor(zoneCentre, zoneSize, mapHalf, baseCentre,
                   out var position, out var outward);
            var go = new GameObject("EntryRift");
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(position.x, position.y, -0.7f);
            var r = go.AddComponent<EntryRift>();
            r.zoneCentre = zoneCentre;
            r.zoneSize = zoneSize;
            r.outward = outward;
            // The boil spans the zone's longer side whichever way the wall runs.
            r.length = Mathf.Max(zoneSize.x, zoneSize.y);
            r.boil = new SeaSky.Boil
            {
                centre = position, outward = outward, half = r.length * 0.5f,
                edge = 3.3125f,
                ringPhase = Random.value,   // fronts don't march in step
            };
            SeaSky.Boils.Add(r.boil);
            return r;
        }

        void OnDestroy() => Release();

        // The boil leaves the sea with the seal.
        public void Release()
        {
            // Without this, SeaSky would keep drawing a boil whose seal is gone.
            if (boil != null) SeaSky.Boils.Remove(boil);
        }

        public static Phase PhaseOf(bool waiting, bool clockRunning,
                                    float secondsLeft, bool feedsNext, bool feeding)
        {
            // Checks run in priority order: spent beats pouring, and pouring beats shivering.
            if (!feedsNext) return Phase.Spent;
            if (feeding) return Phase.Pour;
            return Shivers(waiting, clockRunning, secondsLeft)
                ? Phase.Wake : Phase.Idle;
        }

        // How close the drop is over the last ten seconds of the clock, 0 to 1.
        public static float Urgency(bool waiting, bool clockRunning,
                                    float secondsLeft)
            => waiting && clockRunning
                ? Mathf.Clamp01(1f - secondsLeft / 10f)
                : 0f;

        public void Set(bool waiting, bool clockRunning, float secondsLeft,
                        bool feedsNext, bool feeding)
            => Step(waiting, clockRunning, secondsLeft, feedsNext, feeding,
                    Time.deltaTime);

        public void Step(bool waiting, bool clockRunning,
                         float secondsLeft, bool feedsNext, bool feeding, float dt)
        {
            // After Seal or Dim, Step writes nothing, so the fade alone drives the boil.
            if (boil == null || ended) return;
            var phase = PhaseOf(waiting, clockRunning, secondsLeft, feedsNext, feeding);
            // spentAt marks when Spent began; any other phase clears it, so a return to Spent
            // restarts its time.
            if (phase != Phase.Spent) spentAt = -1f;
            else if (spentAt < 0f) spentAt = Time.time;
            if (phase != lastPhase)
            {
                lastPhase = phase;
                phaseSince = 0f;
            }
            phaseSince += dt;

            bool countdown = waiting && clockRunning;
            int left = countdown ? BeatsLeft(secondsLeft) : 0;
            // A drop in the rounded-up seconds is a tick. lastLit is -1 outside the countdown, so
            // entering the countdown sends no surge.
            if (countdown && lastLit > 0 && left < lastLit) surge = 1f;  // tick landed
            lastLit = countdown ? left : -1;
            if (feeding && !wasFeeding) surge = 1f;   // the arrival answers the seal
            wasFeeding = feeding;
            // Falls from 1 to 0 over SurgeSeconds: about 0.048 a frame at 60 fps.
            surge = Mathf.MoveTowards(surge, 0f, dt / SurgeSeconds);

            // 0 at one second left, 1 at zero; clamped, and only read in the Wake phase.
            float wake = Mathf.Clamp01(1f - secondsLeft / ShiverSeconds);

            boil.phase = phase;
            boil.phaseTime = phase switch
            {
                Phase.Wake => wake,
                Phase.Spent => Time.time - spentAt,
                _ => phaseSince,
            };
            // Repeat keeps the ring phase in [0, 1).
            boil.ringPhase = Mathf.Repeat(
                boil.ringPhase + SeaSky.RingRate(phase, wake) * dt, 1f);
            boil.clock += BubblePace(phase, wake) * dt;
            boil.surge = surge;
        }

        // The shiver window: the last second before the clock hits zero, so
        // the drop lands on a full shake.
        public static bool Shivers(bool waiting, bool clockRunning, float secondsLeft)
            => waiting && clockRunning && secondsLeft > 0f
               && secondsLeft <= ShiverSeconds;

        // The bubbles' pace, one over a period in seconds: a 2.2 s breath at
        // idle, easing down to 1 s across the wake, 0.9 s through the pour and
        // 1.6 s once spent.
        public static float BubblePace(Phase p, float wake)
        {
            switch (p)
            {
                case Phase.Wake:
                    float w = Mathf.Clamp01(wake);
                    // A smoothstep. For example, wake 0.5 eases to 0.5, giving a 1.6 s period.
                    float eased = w * w * (3f - 2f * w);
                    return 1f / (2.2f - 1.2f * eased);
                case Phase.Pour:
                    return 1f / 0.9f;
                case Phase.Spent:
                    return 1f / 1.6f;
                default:
                    return 1f / 2.2f;
            }
        }

    }
}
