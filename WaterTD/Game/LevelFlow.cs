using UnityEngine;

namespace WaterTD.Game
{
    public enum LevelPhase
    {
        Build, // placement open; waiting for the first wave
        Wave,  // the wave's clock runs and openings pour
        Won,
        Lost,
    }

    /// <summary>
    /// A level's wave runtime: each opening waits until no earlier unspent opening shares one of its lanes, then runs its own
    /// GapSeconds clock before it starts pouring. Once everything has poured, the level is won when the water stays dry long
    /// enough, or when the live count stops reaching new lows for StallSeconds.
    /// </summary>
    public class LevelFlow
    {
        /// <summary>How long the field must stand completely dry after all spawns for the level to count as won.</summary>
        public const float DryHoldSeconds = 1.5f;

        /// <summary>How long the live water count may go without reaching a new low before the level is won by stall.</summary>
        public const float StallSeconds = 10f;

        /// <summary>The default tempo when nothing overrides it.</summary>
        public const float FloodTempo = 1f;

        public const float LevelSlope = 0.64f;

        public const float LevelSpeedRamp = 0.8f;

        public const float WakeSeconds = 1f;

        private readonly LevelAsset level;
        private readonly LevelAsset.WaveDef[] openings;
        private readonly int[][] lanes;
        private readonly float[] eligibleAt;
        private readonly bool[] started;
        /// <summary>
        /// Per-opening particles reported spawned, never above that opening's scaled count.
        /// </summary>
        private readonly int[] landed;
        private float dryTimer;
        private float stallTimer;

        public LevelPhase Phase { get; private set; }

        /// <summary>Placement is open only before the first wave starts.</summary>
        public bool EditingAllowed => Phase == LevelPhase.Build;

        /// <summary>True when the level was won because the live water stopped shrinking (the stall-win) rather than by running dry.</summary>
        public bool WonByStall { get; private set; }

        public float WaveSeconds { get; private set; }

        /// <summary>The played wave definitions the particles actually pour from.</summary>
        public LevelAsset.WaveDef[] Openings => openings;

        /// <summary>The tempo this level pours at (at least 0.01).</summary>
        public float Tempo { get; }

        /// <summary>The played form of a wave: when riftSpeed is set, the authored velocity is rescaled to that pace (an unset speed moves along x at it), then the velocity is multiplied by the tempo.</summary>
        public static LevelAsset.WaveDef Played(LevelAsset.WaveDef def, float tempo = FloodTempo, float riftSpeed = 0f)
        {
            if (riftSpeed > 0f)
            {
                // Keep the authored direction, take the rift's pace.
                float s = def.Speed;
                // The authored velocity is divided by Speed and multiplied by riftSpeed. With
                // Speed 5 and riftSpeed 2 it is scaled by 0.4. A wave with no positive speed gets
                // a pure +x velocity at riftSpeed.
                def.velocity = s > 0f ? def.velocity / s * riftSpeed : new Vector2(riftSpeed, 0f);
            }
            // The 0.01 floor keeps a zero or negative tempo from stopping or reversing travel.
            def.velocity *= Mathf.Max(tempo, 0.01f);
            return def;
        }

        public static LevelAsset.WaveDef[] Played(LevelAsset.WaveDef[] defs, float tempo = FloodTempo, float riftSpeed = 0f)
        {
            if (defs == null) return System.Array.Empty<LevelAsset.WaveDef>();
            var o = new LevelAsset.WaveDef[defs.Length];
            for (int i = 0; i < defs.Length; i++) o[i] = Played(defs[i], tempo, riftSpeed);
            return o;
        }

        /// <summary>The level's top travel speed at the given tempo: the map speed when set, else the rift speed; 0 when neither is set.</summary>
        public static float TopSpeedOf(LevelAsset level, float tempo = FloodTempo)
        {
            if (level == null) return 0f;
            // A map level pours at its map speed, otherwise at the rift's speed.
            float live = level.mapSpeed > 0f ? level.mapSpeed : level.riftSpeed;
            if (!(live > 0f)) return 0f; // no pace set
            // Played() multiplies every travel velocity by the tempo, so the top speed does too.
            return live * Mathf.Max(tempo, 0.01f);
        }

        /// <summary>The slowest positive speed among the played openings, or 0 when none has one.</summary>
        public float SlowestSpeed
        {
            get
            {
                float slow = float.MaxValue;
                foreach (var w in openings)
                    if (w.Speed > 0f) slow = Mathf.Min(slow, w.Speed);
                // The MaxValue sentinel means no opening had a positive speed.
                return slow == float.MaxValue ? 0f : slow;
            }
        }

        public int TotalWater { get; private set; }

        /// <summary>True once every opening has poured all its particles and no runway water remains (water may still be alive).</summary>
        public bool SpawnsDone { get; private set; }

        /// <summary>High-water of the particles spawned so far, not counting water still on the runway.</summary>
        private int sentHigh;
        public int SpawnedSoFar
        {
            // This getter also updates sentHigh, so the value never drops. For example, 50 landed
            // with 10 on the runway gives 40; once the runway empties it gives 50.
            get { int t = 0; foreach (var l in landed) t += l; sentHigh = Mathf.Max(sentHigh, t - RunwayWater); return sentHigh; }
        }

        /// <summary>Live water still on the runway, as reported by the wave player; while any remains, spawns are not done.</summary>
        public int RunwayWater { get; private set; }
        public void ReportRunway(int water) => RunwayWater = Mathf.Max(0, water);

        /// <summary>True once every opening has poured all its particles.</summary>
        public bool AllSpent
        {
            // With no openings this is true.
            get { for (int o = 0; o < openings.Length; o++) if (!IsSpent(o)) return false; return true; }
        }

        /// <summary>Reports how many particles one opening has spawned in total (high-water, clamped to its particle count).</summary>
        public void ReportSpent(int opening, int spentTotal)
        {
            // Reports for an out-of-range opening are dropped.
            if (opening < 0 || opening >= landed.Length) return;
            // Lower reports are ignored and the result is clamped to the particle count. With a
            // count of 20, a report of 25 stores 20. A negative count clamps to 0, so that opening
            // is spent at once.
            landed[opening] = Mathf.Clamp(Mathf.Max(landed[opening], spentTotal), 0, Mathf.Max(0, openings[opening].particleCount));
        }

        /// <summary>Openings whose gap has passed and which have started pouring.</summary>
        public int OpeningsStarted
        {
            // Nothing has started during Build or while the settle wake still runs.
            get { if (Phase == LevelPhase.Build || WakeLeft > 0f) return 0; int n = 0; foreach (var s in started) if (s) n++; return n; }
        }

        /// <summary>How many openings are currently pouring (started and unspent).</summary>
        public int OpeningsPouring { get { int n = 0; for (int o = 0; o < openings.Length; o++) if (IsPouring(o)) n++; return n; } }

        /// <summary>
        /// Openings never count as pouring during the wake, even if they were already marked as
        /// started.
        /// </summary>
        public bool IsPouring(int opening) => Phase == LevelPhase.Wave && WakeLeft <= 0f && opening >= 0 && opening < openings.Length && started[opening] && !IsSpent(opening);

        /// <summary>True while some opening pours through this zone.</summary>
        public bool ZonePouring(int zone)
        {
            for (int o = 0; o < openings.Length; o++)
                if (IsPouring(o) && System.Array.IndexOf(lanes[o], zone) >= 0) return true;
            return false;
        }

        /// <summary>True once every opening that touches this zone has poured all its particles.</summary>
        public bool ZoneSpent(int zone)
        {
            for (int o = 0; o < openings.Length; o++)
                if (!IsSpent(o) && System.Array.IndexOf(lanes[o], zone) >= 0) return false;
            return true;
        }

        /// <summary>The first unspent opening touching this zone, else the last spent one touching it, else -1.</summary>
        public int OpeningThrough(int zone)
        {
            int last = -1;
            for (int o = 0; o < openings.Length; o++)
                if (System.Array.IndexOf(lanes[o], zone) >= 0) { if (!IsSpent(o)) return o; last = o; }
            return last;
        }

        /// <summary>The zones one opening's lane touches.</summary>
        public int[] ZonesOf(int opening) => lanes[opening];

        /// <summary>The distinct entry zones a wave touches - zone 0 when it authors none; a zone out of range counts as zone 0.</summary>
        public static int[] Lanes(LevelAsset.WaveDef def, int zoneCount)
        {
            var lanes = new System.Collections.Generic.List<int>();
            if (def.entryZones == null || def.entryZones.Length == 0) lanes.Add(0);
            else foreach (int z in def.entryZones)
            {
                // Out-of-range zones collapse into zone 0 before the de-duplication. With 3 zones,
                // {5, 0} yields {0}, and with no spawn zones every lane becomes 0.
                var lane = z >= 0 && z < zoneCount ? z : 0;
                if (!lanes.Contains(lane)) lanes.Add(lane);
            }
            return lanes.ToArray();
        }

        /// <summary>How many earlier waves of the level share at least one lane with this opening.</summary>
        public static int SequencePlace(LevelAsset level, int opening)
        {
            var waves = level.waves;
            int zoneCount = level.spawnZones != null ? level.spawnZones.Length : 0;
            var lanes = Lanes(waves[opening], zoneCount);
            int place = 0;
            for (int j = 0; j < opening; j++)
                if (Overlap(lanes, Lanes(waves[j], zoneCount))) place++;
            return place;
        }

        private static bool Overlap(int[] a, int[] b)
        {
            foreach (var z in a)
                if (System.Array.IndexOf(b, z) >= 0) return true;
            return false;
        }

        public float SecondsUntilOpen(int zone)
        {
            for (int o = 0; o < openings.Length; o++)
                if (!IsSpent(o) && System.Array.IndexOf(lanes[o], zone) >= 0)
                {
                    if (IsPouring(o)) return 0f;
                    float gap = openings[o].GapSeconds;
                    // before its gap clock runs, the full gap is the countdown - plus the settle wake, which precedes it
                    if (Phase == LevelPhase.Build || eligibleAt[o] < 0f) return gap + WakeLeft;
                    // With eligibleAt 4, a gap of 3 and WaveSeconds 5, this gives 2 plus any wake.
                    return Mathf.Max(0f, eligibleAt[o] + gap - WaveSeconds) + WakeLeft;
                }
            // -1 means no unspent opening touches this zone.
            return -1f; // nothing left to open here
        }

        private bool IsSpent(int i) => landed[i] >= Mathf.Max(0, openings[i].particleCount);

        /// <summary>This opening's lanes are free of every earlier opening that is still unspent, so its gap clock may run.</summary>
        private bool Free(int i)
        {
            for (int j = 0; j < i; j++)
                if (!IsSpent(j) && Overlap(lanes[i], lanes[j])) return false;
            return true;
        }

        /// <summary>While pins hold, the outcome timers stay reset and the level cannot be won.</summary>
        public void ReportPins(bool holding) => pinsHolding = holding;
        public bool PinsHolding => pinsHolding;

        /// <summary>A particle count scaled by the water scale, rounded, and at least 1 when the count was positive.</summary>
        public static int Scaled(int count, float waterScale)
        {
            // Zero and negative counts pass through unscaled.
            if (waterScale == 1f || count <= 0) return count;
            // A positive count never rounds to zero. For example, 3 × 0.1 = 0.3 would round to 0,
            // so it becomes 1.
            return Mathf.Max(1, Mathf.RoundToInt(count * waterScale));
        }

        /// <summary>The scaled total of water a level will pour.</summary>
        public static int WaterFor(LevelAsset level, float waterScale)
        {
            int total = 0;
            if (level != null && level.waves != null)
                foreach (var w in level.waves) total += Scaled(Mathf.Max(0, w.particleCount), waterScale);
            return total;
        }

        /// <summary>The highest hp multiplier among openings that pour any water (at least 1).</summary>
        public float PeakHpMultiplier { get; private set; } = 1f;

        private int lowestAlive = int.MaxValue;

        /// <summary>Plays the level's waves at the given tempo and the level's rift speed, applies hpScale to every opening's hp multiplier and waterScale to its particle count.</summary>
        public LevelFlow(LevelAsset levelAsset, float tempo = FloodTempo, float hpScale = 1f, float waterScale = 1f)
        {
            level = levelAsset;
            Tempo = Mathf.Max(tempo, 0.01f);
            // A null waves array yields no openings, but level itself must not be null.
            openings = Played(level.waves, Tempo, level.riftSpeed);
            for (int i = 0; i < openings.Length; i++)
            {
                openings[i].hpMultiplier *= hpScale;
                // Scaling happens after Played, so IsSpent, TotalWater and the peak all use the
                // scaled counts.
                openings[i].particleCount = Scaled(openings[i].particleCount, waterScale);
            }
            Phase = LevelPhase.Build;
            int n = openings.Length;
            int zoneCount = level.spawnZones != null ? level.spawnZones.Length : 0;
            lanes = new int[n][];
            eligibleAt = new float[n];
            started = new bool[n];
            landed = new int[n];
            for (int i = 0; i < n; i++)
            {
                lanes[i] = Lanes(openings[i], zoneCount);
                // -1 marks a gap clock that has not started yet.
                eligibleAt[i] = -1f;
                TotalWater += Mathf.Max(0, openings[i].particleCount);
                // The peak is the maximum over openings that pour water - never a sum.
                if (openings[i].particleCount > 0) PeakHpMultiplier = Mathf.Max(PeakHpMultiplier, openings[i].hpMultiplier);
            }
        }

        /// <summary>Starts the wave from Build: zeroes the wave clock and holds the openings for the given settle wake.</summary>
        public void StartWave(float wakeSeconds = 0f)
        {
            // Only the first call from Build has any effect. Later calls cannot restart the clock
            // or the wake.
            if (Phase != LevelPhase.Build) return;
            Phase = LevelPhase.Wave;
            WaveSeconds = 0f;
            // The river holds for wakeSeconds before leaving the gates.
            WakeLeft = Mathf.Max(0f, wakeSeconds);
        }

        /// <summary>Seconds of the settle wake still to run before the wave clock advances.</summary>
        public float WakeLeft { get; private set; }

        /// <summary>Ends the level as lost, unless it is already won.</summary>
        public void ForceLose()
        {
            // A loss can be forced from Build, Wave or Lost; only a win is kept.
            if (Phase == LevelPhase.Won) return;
            Phase = LevelPhase.Lost;
        }

        /// <summary>Advances the wave: after the wake, each unspent opening's gap clock starts once its lanes are free, and the opening starts when its gap has passed. Once spawns are done, the level is won after DryHoldSeconds without live water, or after StallSeconds without a new low in the live count.</summary>
        public void Tick(float dt, int waterAlive)
        {
            if (Phase != LevelPhase.Wave) return;
            // The wake consumes the whole tick and any leftover dt is dropped rather than carried
            // into WaveSeconds. While it runs, no gap clock starts and no outcome timer moves.
            if (WakeLeft > 0f) { WakeLeft = Mathf.Max(0f, WakeLeft - dt); return; }
            WaveSeconds += dt;
            if (!SpawnsDone)
            {
                bool done = true;
                for (int o = 0; o < openings.Length; o++)
                {
                    if (IsSpent(o)) continue;
                    done = false;
                    // An opening's gap clock starts once, on the first tick its lanes are free,
                    // and is never reset. Openings are walked in index order, so an opening is
                    // held back only by earlier unspent openings that share a lane.
                    if (eligibleAt[o] < 0f && Free(o)) eligibleAt[o] = WaveSeconds;
                    // The small tolerance lets a gap that equals the summed dt values start
                    // despite float rounding. A zero gap starts on the same tick the opening
                    // becomes eligible.
                    if (!started[o] && eligibleAt[o] >= 0f && WaveSeconds >= eligibleAt[o] + openings[o].GapSeconds - 0.0001f) started[o] = true;
                }
                // Spawns are not done while runway water remains, even if every opening is spent.
                if (RunwayWater > 0) done = false;
                SpawnsDone = done;
                if (!done) return;
            }
            // Pins reset both timers every tick, so a win needs the full hold or stall time
            // counted after the pins release.
            if (pinsHolding) { dryTimer = 0f; stallTimer = 0f; return; }
            // Any live water restarts the dry hold from zero.
            dryTimer = waterAlive <= 0 ? dryTimer + dt : 0f;
            // lowestAlive starts at int.MaxValue, so the first counted tick always sets a low and
            // resets the stall timer. Only a strictly lower count resets it; an equal count keeps
            // the timer running.
            if (waterAlive < lowestAlive) { lowestAlive = waterAlive; stallTimer = 0f; }
            else stallTimer += dt;
            // The dry check comes first, so when both timers reach their limits on the same tick
            // the win is not marked as a stall.
            if (dryTimer >= DryHoldSeconds) { Phase = LevelPhase.Won; return; }
            if (stallTimer >= StallSeconds) { Phase = LevelPhase.Won; WonByStall = true; }
        }

        private bool pinsHolding;
    }
}
