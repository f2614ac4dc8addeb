/*
 * Simulates village residents reacting to rising water and to hits near them, and indexes nearby
 * water cells for those reactions. Per step the caller hands each VillagerBrain a VillageInputs
 * snapshot through Tick, which runs its state machine, chooses a target, walks the stored route in
 * Move and then derives the pose. The static Separate pass runs over the whole crowd, moving
 * positions directly and writing the avoidance and separation bends that later Move calls apply.
 * Position, target and route live on each brain, and both Tick and Separate change them in place.
 * WaterMap.Build scans a count grid around a base rectangle, returns the nearest qualifying cell
 * and fills a bucket index that Nearest queries afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using WaterTD.Buildables;

namespace WaterTD.Game
{
    /// <summary>
    /// Holds one resident's position, target, route and reaction state; Tick advances it alone,
    /// while Separate adjusts every brain in a list together.
    /// </summary>
    public sealed class VillagerBrain
    {
        /// <summary>
        /// Speeds are distances per unit of io.Dt; Move uses RunSpeed while panicking or standing
        /// in water, and Separate caps one hard push at RunSpeed * dt.
        /// </summary>
        public const float WalkSpeed = 0.9f;
        public const float RunSpeed = 2.6f;
        /// <summary>
        /// Entry distances for nervousness and panic; once in those states Tick widens them to
        /// NervousExit and PanicExit, so a villager hovering near a boundary doesn't flicker
        /// between states.
        /// </summary>
        public const float NervousRange = 8f;
        public const float PanicRange = 3f;
        public const float CalmDelay = 3f;
        /// <summary>
        /// Compared squared against the gap to Target in Arrived, so any position within 0.12
        /// counts as there.
        /// </summary>
        public const float Arrive = 0.12f;
        public const float WanderRadius = 4f;
        public const float FloatStep = 4f;
        public const float VisitPatience = 4f;
        public const float ChatReplyDelay = 0.7f;
        public const float CrowdedNear = 0.5f;
        public const float CrowdedWait = 0.4f;
        public const float StallWait = 1f;
        public const float GoalSpacing = 0.75f;
        /// <summary>
        /// Walking starts once smoothed speed exceeds 0.36 (0.9 × 0.4) and stops only below 0.18
        /// (0.9 × 0.2), so small speed ripples don't toggle the pose.
        /// </summary>
        public const float WalkEnter = 0.4f;
        public const float WalkExit = 0.2f;
        public const float SpeedSmoothing = 0.08f;
        public const float PoseHold = 1f / 6f;
        public const float PanicExit = 4f;
        public const float NervousExit = 10f;
        public const float SeeRange = 10f;
        public const float ReactionSpread = 0.3f;
        public const float Personal = 0.5f;
        public const float SideStep = 0.8f;
        /// <summary>
        /// Share of a pair push given to the standing villager when the other moves; the moving one
        /// takes 2 - 0.3 = 1.7.
        /// </summary>
        public const float StillShare = 0.3f;
        public const float Hard = 0.3f;
        public const float CleanupShare = 0.7f;
        public const float SepWeight = 1.5f;
        public const float StandDrift = 0.5f;
        public const float BendSmoothing = 0.12f;
        public const float ReplanEvery = 1f;
        public const float LookAhead = 1.6f;
        public const float Berth = 0.65f;
        public const float MaxBend = 1.2f;
        /// <summary>
        /// Upper bound of the wander roll that still tries a spot; rolls below 0.2 try a door
        /// first.
        /// </summary>
        public const double SpotShare = 0.8;

        /// <summary>
        /// Unity's Vector2 equality tests a small tolerance on the difference, and NaN fails every
        /// comparison, so Unset never equals any vector, itself included; a field holding it makes
        /// the next equality check against it fail.
        /// </summary>
        private static readonly Vector2 Unset = new Vector2(float.NaN, float.NaN);

        public readonly int Id;
        public readonly int Look;
        public Vector2 Pos;
        public Vector2 Target;
        public VillagerState State;
        public VillagerPose Pose;
        public bool Hidden;
        public bool Moving;
        public Mood? Say;
        public bool FloodEvent;
        /// <summary>
        /// Facing sign: 1 toward +x, -1 toward -x.
        /// </summary>
        public int Face = 1;
        /// <summary>
        /// Index of the building being visited or entered, -1 when none.
        /// </summary>
        public int Building = -1;

        /// <summary>
        /// Shared countdown whose meaning depends on State: time left inside while Hidden, the
        /// wander pause or spot dwell, or the Relief duration.
        /// </summary>
        private float timer;
        private float chatUntil;
        private int routeAt;
        private float visitBest;
        private float visitSince;
        private float stallBest;
        private float stallSince;
        private float smoothSpeed;
        private Vector2 panicAway;
        private Vector2 avoidNew;
        private Vector2 sepNew;
        private Vector2 sep;
        private float remain;
        private int passSide;
        private Vector2 avoid;
        private Vector2 want;
        /// <summary>
        /// Starts far in the past so a villager with no recorded danger calms as soon as CalmDelay
        /// is checked.
        /// </summary>
        private float lastDanger = -99f;
        private float chatReplyAt = -1f;
        /// <summary>
        /// False after a scare until Calm has shown the relief line once.
        /// </summary>
        private bool relieved = true;
        private readonly List<Vector2> route = new List<Vector2>();
        /// <summary>
        /// Target the current route was planned for; Move replans whenever Target differs.
        /// </summary>
        private Vector2 routedTo = Unset;
        private Vector2 visitDoor = Unset;
        /// <summary>
        /// Target recorded when Move last found the villager arrived or stopped; Tick uses it to
        /// pin Target to the current position.
        /// </summary>
        private Vector2 restAt = Unset;
        private Vector2 stallFor = Unset;
        private float walkingSince = -99f;
        /// <summary>
        /// Time at which a scheduled panic fires; -1 when none is pending.
        /// </summary>
        private float panicAt = -1f;
        private Vector2 spotAt = Unset;
        private float lastReplan = -99f;
        private int passWith = -1;

        /// <summary>
        /// Facing required by the claimed spot, -1 when no spot is held.
        /// </summary>
        public int SpotFace { get; private set; } = -1;
        public bool Walking { get; private set; }
        public float Walked { get; private set; }
        public Vector2 Want => want;
        /// <summary>
        /// Direction of the last step taken, zero when standing; Separate reads it to tell moving
        /// from standing villagers.
        /// </summary>
        public Vector2 Heading { get; private set; }

        public VillagerBrain(int id, int look, Vector2 pos)
        {
            Id = id;
            Look = look;
            Pos = pos;
            Target = pos;
        }

        /// <summary>
        /// Drags spotAt along when the old target was the claimed spot, so Tick's spot check
        /// doesn't release a spot the villager is settling on.
        /// </summary>
        private void Settle(Vector2 at)
        {
            if (Target == spotAt) spotAt = at;
            Target = at;
        }

        public bool Floating(IVillageMap map, float front, float fringe)
        {
            return WaterTD.Terrain.StainFront.Step(map.Depth(Pos), front, fringe) >= FloatStep;
        }

        /// <summary>
        /// A positive replyDelay also schedules a Chat line at now + replyDelay, which Tick emits
        /// once.
        /// </summary>
        public void StartChat(Vector2 meet, int face, float now, float seconds, float replyDelay = 0f)
        {
            State = VillagerState.Chat;
            Target = meet;
            Face = face;
            chatUntil = now + seconds;
            chatReplyAt = replyDelay > 0f ? now + replyDelay : -1f;
        }

        /// <summary>
        /// Only acts on a hidden villager: it is ejected straight into Panic toward the nearest dry
        /// point, and FloodEvent stops Tick from later overwriting the Flooded line.
        /// </summary>
        public void FloodedOut(IVillageMap map, System.Random rng, in VillageInputs io)
        {
            if (!Hidden) return;
            Hidden = false;
            Building = -1;
            State = VillagerState.Panic;
            lastDanger = io.Now;
            relieved = false;
            Target = map.NearestDry(rng, Pos, io.Front);
            Say = Mood.Flooded;
            FloodEvent = true;
        }

        /// <summary>
        /// Runs one step in fixed order: danger sensing, leaving a building, releasing a stale
        /// spot, scheduling or firing panic, the per-state switch, stall handling, movement, then
        /// speed smoothing and pose. others is only used for goal spacing; when null, goals are
        /// taken without checking.
        /// </summary>
        public void Tick(in VillageInputs io, IVillageMap map, System.Random rng, IList<VillagerBrain> others = null)
        {
            Walked = 0f;
            bool inWave = io.Phase == LevelPhase.Wave;
            // Hysteresis during a wave: water at 3.5 makes a calm villager only near (3.5 < 8) but
            // keeps a panicked one close (3.5 < 4).
            float panicRange = State == VillagerState.Panic ? PanicExit : PanicRange;
            float nervousRange = State == VillagerState.Nervous || State == VillagerState.Panic ? NervousExit : NervousRange;
            bool close = inWave && (io.HitNear || io.Water.Any && io.Water.Distance < panicRange);
            bool near = inWave && io.Water.Any && io.Water.Distance < nervousRange;
            if (close || near) lastDanger = io.Now;
            // With no hit and no water, the threat falls one unit to the left so Flee still has a
            // point to run from.
            Vector2 threat = io.HitNear ? io.HitAt : io.Water.Any ? io.Water.Point : Pos + Vector2.left;

            // A hidden villager does nothing further until close danger or the end of its timer
            // brings it out, and it then carries on within this same step.
            if (Hidden)
            {
                if (close)
                {
                    Hidden = false;
                    Building = -1;
                    State = VillagerState.Panic;
                    relieved = false;
                }
                else if ((timer -= io.Dt) <= 0f)
                {
                    Hidden = false;
                    Building = -1;
                    State = VillagerState.Wander;
                    timer = 0.5f;
                }
                else
                {
                    return;
                }
            }

            // Standing in water: map depth at or below 0.05 above the front level.
            bool flooded = map.Depth(Pos) <= io.Front + 0.05f;
            // A villager that stopped last step and kept the same Target has Target moved onto its
            // current position, so nudges from Separate don't make it walk back to the old point.
            if (Target == restAt)
            {
                Settle(Pos);
                restAt = Pos;
            }
            // The claimed spot is handed back to the map as soon as the villager targets anything
            // else or leaves Wander.
            if (SpotFace >= 0 && (Target != spotAt || State != VillagerState.Wander || Hidden))
            {
                map.LeaveSpot(Id);
                SpotFace = -1;
                spotAt = Unset;
            }

            if (State == VillagerState.Panic || io.Phase == LevelPhase.Lost)
            {
                panicAt = -1f;
            }
            else if (close && panicAt < 0f)
            {
                // Reaction is delayed by up to ReactionSpread so neighbours don't all bolt on the
                // same step; the threat point is frozen now and used when the panic fires.
                panicAt = io.Now + (float)rng.NextDouble() * ReactionSpread;
                panicAway = threat;
            }
            bool panicDue = panicAt >= 0f && io.Now >= panicAt;

            // A lost level overrides every state with Relief in place.
            if (io.Phase == LevelPhase.Lost)
            {
                State = VillagerState.Relief;
                Target = Pos;
            }
            else if (panicDue)
            {
                State = VillagerState.Panic;
                relieved = false;
                panicAt = -1f;
                lastDanger = io.Now;
                Target = DryOrHere(map, Flee(map, rng, panicAway, io.Front), io.Front);
                Say = Mood.Panic;
            }
            else if (!close && panicAt < 0f && near && State != VillagerState.Panic && State != VillagerState.Nervous)
            {
                // Nervous starts only when danger is near but not close and no panic is pending;
                // the villager stops and turns toward the water.
                State = VillagerState.Nervous;
                relieved = false;
                Target = Pos;
                Face = io.Water.Point.x >= Pos.x ? 1 : -1;
                Say = Mood.Nervous;
            }

            // Drops visit progress tracking whenever the villager isn't visiting, so a later visit
            // restarts its patience.
            if (State != VillagerState.Visit) visitDoor = Unset;

            switch (State)
            {
                case VillagerState.Panic:
                    // A new target is picked after arriving or when the target is within 0.5 of
                    // the water front: fleeing again if close, the nearest dry point if standing
                    // in water, otherwise staying put.
                    if (Arrived() || map.Depth(Target) <= io.Front + 0.5f)
                    {
                        Vector2 next = close ? Flee(map, rng, threat, io.Front) : flooded ? map.NearestDry(rng, Pos, io.Front) : Pos;
                        Target = DryOrHere(map, next, io.Front);
                        if (close && rng.NextDouble() < 0.35) Say = Mood.Panic;
                        // Danger that has dropped to nervous range, with dry feet, steps the
                        // villager down to Nervous.
                        if (!close && !flooded && near)
                        {
                            State = VillagerState.Nervous;
                            Face = io.Water.Point.x >= Pos.x ? 1 : -1;
                        }
                    }
                    // lastDanger keeps updating while close or near, so Calm happens only after
                    // CalmDelay without either.
                    if (State == VillagerState.Panic && io.Now - lastDanger > CalmDelay) Calm();
                    break;

                case VillagerState.Nervous:
                    Target = Pos;
                    if (io.Water.Any) Face = io.Water.Point.x >= Pos.x ? 1 : -1;
                    // Chance scales with Dt, giving roughly 0.2 lines per time unit of
                    // nervousness.
                    if (rng.NextDouble() < 0.2 * io.Dt) Say = Mood.Nervous;
                    if (io.Now - lastDanger > CalmDelay) Calm();
                    break;

                case VillagerState.Chat:
                    if (chatReplyAt > 0f && io.Now >= chatReplyAt)
                    {
                        Say = Mood.Chat;
                        chatReplyAt = -1f;
                    }
                    if (io.Now >= chatUntil)
                    {
                        State = VillagerState.Wander;
                        timer = 0.5f;
                    }
                    break;

                case VillagerState.Relief:
                    // Relief lasts through a lost level and counts down only afterwards.
                    if (io.Phase != LevelPhase.Lost && (timer -= io.Dt) <= 0f) State = VillagerState.Wander;
                    break;

                case VillagerState.Visit:
                    // A door at or within 0.5 of the water front cancels the visit.
                    if (map.Depth(Target) <= io.Front + 0.5f)
                    {
                        GiveUpVisit();
                    }
                    else
                    {
                        if (Arrived())
                        {
                            // Reaching the door hides the villager inside for 2 to 4 time units
                            // and returns early, skipping movement and pose for this step.
                            Hidden = true;
                            State = VillagerState.Inside;
                            timer = 2f + (float)rng.NextDouble() * 2f;
                            return;
                        }
                        float left = RouteLeft();
                        // Patience restarts on a new door, on a remaining route more than 0.05
                        // shorter than the best seen, or when the clock went backwards. Example:
                        // best 5.0, now 4.97 is not progress; 4.9 is.
                        if (Target != visitDoor || left < visitBest - 0.05f || visitSince > io.Now)
                        {
                            visitDoor = Target;
                            visitBest = left;
                            visitSince = io.Now;
                        }
                        else if (io.Now - visitSince > VisitPatience)
                        {
                            GiveUpVisit();
                        }
                    }
                    break;

                case VillagerState.Wander:
                    // In water, a wandering villager ignores its pause timer and only re-targets
                    // once arrived or when its target is wet.
                    if (flooded)
                    {
                        if (Arrived() || map.Depth(Target) <= io.Front + 0.5f)
                            Target = DryOrHere(map, map.NearestDry(rng, Pos, io.Front), io.Front);
                    }
                    else if (Arrived() && (timer -= io.Dt) <= 0f)
                    {
                        // One roll picks the activity: below 0.2 try a door, below 0.8 try a spot,
                        // otherwise a random goal. A roll of 0.1 whose door attempt fails still
                        // tries a spot.
                        double roll = rng.NextDouble();
                        // Pause of 1 to 2.5 before the next pick; a spot pick overwrites it with
                        // the spot's dwell time.
                        timer = 1f + (float)rng.NextDouble() * 1.5f;
                        if (roll < 0.2 && map.TryDoor(rng, io.Front, out Vector2 door, out int building))
                        {
                            State = VillagerState.Visit;
                            Target = door;
                            Building = building;
                        }
                        else if (roll < SpotShare && map.TrySpot(rng, Id, Pos, io.Front, out VillageSpots.Spot spot))
                        {
                            // A spot already targeted or occupied by someone else is handed back
                            // to the map and a free wander goal is used instead.
                            if (Taken(spot.At, others))
                            {
                                map.LeaveSpot(Id);
                                Target = WanderGoal(map, rng, io.Front, others);
                            }
                            else
                            {
                                // spotAt records the claimed point so later steps can tell whether
                                // Target still means the spot.
                                Target = spotAt = spot.At;
                                SpotFace = spot.Face;
                                timer = spot.DwellMin + (float)rng.NextDouble() * (spot.DwellMax - spot.DwellMin);
                            }
                        }
                        else
                        {
                            Target = WanderGoal(map, rng, io.Front, others);
                        }
                    }
                    break;
            }

            // Visiting has its own patience rule; any other villager that stalls stops where it
            // stands.
            if (State != VillagerState.Visit && State != VillagerState.Inside && Stalled(io.Now)) Settle(Pos);

            Move(in io, map);

            if (io.Dt > 0f)
            {
                // Exponential smoothing with time constant SpeedSmoothing; at Dt = 0.02, k = 1 -
                // e^-0.25 ≈ 0.22, so the smoothed speed moves 22% toward this step's speed.
                float k = 1f - Mathf.Exp(-io.Dt / SpeedSmoothing);
                smoothSpeed += (Walked / io.Dt - smoothSpeed) * k;
            }
            // The walking flag may change only PoseHold after its last change; a clock earlier
            // than walkingSince also allows a change.
            if (io.Now - walkingSince >= PoseHold || io.Now < walkingSince)
            {
                bool walking = Walking ? smoothSpeed > WalkSpeed * WalkExit : smoothSpeed > WalkSpeed * WalkEnter;
                if (walking != Walking)
                {
                    Walking = walking;
                    walkingSince = io.Now;
                }
            }

            bool floating = Floating(map, io.Front, io.Fringe);
            // Pose priority: floating, then chatting while standing, then a lost level, then
            // running or walking, then idle; running applies while panicking or in water.
            Pose = floating ? (State == VillagerState.Panic ? VillagerPose.FloatPanic : VillagerPose.Float)
                : State == VillagerState.Chat && !Walking ? VillagerPose.Chat
                : io.Phase == LevelPhase.Lost ? VillagerPose.Lost
                : Walking ? (State == VillagerState.Panic || flooded ? VillagerPose.Run : VillagerPose.Walk)
                : VillagerPose.Idle;

            // Once floating, a panic or nervous line becomes Flooded unless FloodedOut already set
            // that line.
            if (!FloodEvent && (Pose == VillagerPose.Float || Pose == VillagerPose.FloatPanic)
                && (Say == Mood.Panic || Say == Mood.Nervous))
            {
                Say = Mood.Flooded;
            }
        }

        /// <summary>
        /// Shows the relief line only once per scare, guarded by relieved.
        /// </summary>
        private void Calm()
        {
            State = VillagerState.Relief;
            timer = 1.5f;
            if (!relieved)
            {
                Say = Mood.Relief;
                relieved = true;
            }
        }

        /// <summary>
        /// Works in three passes: reset each villager's accumulators and remaining route length,
        /// visit each visible pair once to gather avoidance and separation and push overlapping
        /// pairs apart, then smooth avoidance and clamp separation for Move. Positions change
        /// through Nudge, which only moves onto walkable points.
        /// </summary>
        public static void Separate(IList<VillagerBrain> all, IVillageMap map, float dt)
        {
            float maxPush = RunSpeed * dt;
            for (int i = 0; i < all.Count; i++)
            {
                VillagerBrain v = all[i];
                v.avoidNew = Vector2.zero;
                v.sepNew = Vector2.zero;
                // Standing villagers get 0 remaining distance, which makes their Avoid calls
                // ignore everyone ahead.
                v.remain = v.Moving ? v.RouteLeft() : 0f;
            }

            for (int i = 0; i < all.Count; i++)
            {
                VillagerBrain a = all[i];
                if (a.Hidden) continue;
                for (int j = i + 1; j < all.Count; j++)
                {
                    VillagerBrain b = all[j];
                    if (b.Hidden) continue;
                    Vector2 rel = b.Pos - a.Pos;
                    float dist = rel.magnitude;
                    if (dist < LookAhead)
                    {
                        a.Avoid(rel, b.Heading, b.Id);
                        b.Avoid(-rel, a.Heading, a.Id);
                    }
                    if (dist >= Personal) continue;

                    // Coincident villagers have no direction between them; a fixed angle from both
                    // Ids gives the pair a stable push direction instead.
                    float angle = (a.Id * 7 + b.Id * 13) * 2.39996f;
                    Vector2 dir = dist > 0.0001f ? rel / dist : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    bool aMoving = a.Heading != Vector2.zero;
                    bool bMoving = b.Heading != Vector2.zero;
                    // Overlap fraction: dist 0.25 gives (0.5 - 0.25) / 0.5 = 0.5. Only moving
                    // villagers collect it in sepNew, which bends their path in Move.
                    float overlap = (Personal - dist) / Personal;
                    if (aMoving) a.sepNew -= dir * overlap;
                    if (bMoving) b.sepNew += dir * overlap;

                    bool hard = dist < Hard;
                    // Cleanup for pairs under Hard, capped at RunSpeed * dt. Example at dist 0.1
                    // and dt 0.02: (0.3 - 0.1) * 0.5 * 0.7 = 0.07, capped to 0.052.
                    float cleanup = hard ? Mathf.Min((Hard - dist) * 0.5f * CleanupShare, maxPush) : 0f;
                    float drift = !aMoving && !bMoving ? Mathf.Min((Personal - dist) * 0.5f, StandDrift * dt) : 0f;
                    float push = Mathf.Max(cleanup, drift);
                    if (push <= 0f) continue;

                    // The pair moves 2 × push in total; equal states split it 1 and 1, otherwise
                    // the moving villager takes 1.7 and the standing one 0.3.
                    float share = aMoving == bMoving ? 1f : aMoving ? 2f - StillShare : StillShare;
                    a.Nudge(-dir * push * share, map);
                    b.Nudge(dir * push * (2f - share), map);
                    if (hard)
                    {
                        a.StepAside(dir, dt, map);
                        b.StepAside(-dir, dt, map);
                    }
                }
            }

            // Avoidance eases toward the new value with time constant BendSmoothing so bends don't
            // snap, and dt of zero copies it directly; separation is used unsmoothed but limited
            // to unit length.
            float blend = dt > 0f ? 1f - Mathf.Exp(-dt / BendSmoothing) : 1f;
            for (int i = 0; i < all.Count; i++)
            {
                VillagerBrain v = all[i];
                v.avoid = Vector2.Lerp(v.avoid, v.avoidNew, blend);
                if (v.avoid.sqrMagnitude < 1e-06f) v.avoid = Vector2.zero;
                v.sep = v.sepNew.sqrMagnitude > 1f ? v.sepNew.normalized : v.sepNew;
            }
        }

        /// <summary>
        /// Adds a sideways bend for a villager in this one's path; rel points from this villager to
        /// the other. The pass side is fixed per partner until that partner falls behind, so the
        /// villager doesn't swing between sides.
        /// </summary>
        private void Avoid(Vector2 rel, Vector2 otherHeading, int other)
        {
            if (Heading == Vector2.zero || want == Vector2.zero) return;
            float ahead = Vector2.Dot(rel, want);
            if (ahead <= 0.05f)
            {
                if (other == passWith) passWith = -1;
                return;
            }
            // Ignores others past LookAhead or past the end of the remaining route, and those
            // heading nearly the same way (dot with want above 0.7).
            if (ahead > LookAhead || ahead > remain) return;
            if (Vector2.Dot(otherHeading, want) > 0.7f) return;

            // side is want turned a quarter clockwise; lateral is the other's offset along it.
            Vector2 side = new Vector2(want.y, -want.x);
            float lateral = Vector2.Dot(rel, side);
            if (Mathf.Abs(lateral) >= Berth) return;

            // Weight falls off with distance ahead and sideways offset: ahead 0.8 and lateral
            // 0.325 give (1 - 0.5) * (1 - 0.5) = 0.25, adding a side offset of 0.5.
            float weight = (1f - ahead / LookAhead) * (1f - Mathf.Abs(lateral) / Berth);
            if (other != passWith)
            {
                passWith = other;
                // Pass on the side opposite the other villager; one dead ahead (lateral up to
                // 0.02) is passed on the positive side.
                passSide = lateral > 0.02f ? -1 : 1;
            }
            avoidNew += side * (passSide * weight * 2f);
            if (avoidNew.sqrMagnitude > MaxBend * MaxBend) avoidNew = avoidNew.normalized * MaxBend;
        }

        /// <summary>
        /// Acts only when heading into the other (dot at least 0.2); shifts perpendicular to the
        /// heading by 0.8 of a walking step, trying the opposite side if the first isn't walkable.
        /// </summary>
        private void StepAside(Vector2 towards, float dt, IVillageMap map)
        {
            if (Heading == Vector2.zero || Vector2.Dot(Heading, towards) < 0.2f) return;
            Vector2 step = new Vector2(Heading.y, -Heading.x) * (WalkSpeed * dt * SideStep);
            if (!Nudge(step, map)) Nudge(-step, map);
        }

        /// <summary>
        /// Tries the full offset, then its x part alone, then its y part alone; returns whether any
        /// move happened.
        /// </summary>
        private bool Nudge(Vector2 by, IVillageMap map)
        {
            if (map.Walkable(Pos + by))
            {
                Pos += by;
                return true;
            }
            if (by.x != 0f && map.Walkable(Pos + new Vector2(by.x, 0f)))
            {
                Pos += new Vector2(by.x, 0f);
                return true;
            }
            if (by.y != 0f && map.Walkable(Pos + new Vector2(0f, by.y)))
            {
                Pos += new Vector2(0f, by.y);
                return true;
            }
            return false;
        }

        private bool Arrived()
        {
            return (Target - Pos).sqrMagnitude < Arrive * Arrive;
        }

        /// <summary>
        /// Reports a stall when the remaining distance to the same Target hasn't shrunk by more
        /// than 0.05 for longer than StallWait, or CrowdedWait once within CrowdedNear of the goal.
        /// </summary>
        private bool Stalled(float now)
        {
            if (Arrived())
            {
                stallFor = Unset;
                return false;
            }
            float left = RouteLeft();
            if (Target != stallFor || left < stallBest - 0.05f || stallSince > now)
            {
                stallFor = Target;
                stallBest = left;
                stallSince = now;
                return false;
            }
            return now - stallSince > (left < CrowdedNear ? CrowdedWait : StallWait);
        }

        /// <summary>
        /// With others present, up to six random dry candidates are tried and the villager stays
        /// put if all are taken.
        /// </summary>
        private Vector2 WanderGoal(IVillageMap map, System.Random rng, float front, IList<VillagerBrain> others)
        {
            if (others == null) return map.RandomDry(rng, Pos, WanderRadius, front);
            for (int tries = 0; tries < 6; tries++)
            {
                Vector2 goal = map.RandomDry(rng, Pos, WanderRadius, front);
                if (!Taken(goal, others)) return goal;
            }
            return Pos;
        }

        /// <summary>
        /// Ignores the caller itself and hidden villagers.
        /// </summary>
        private bool Taken(Vector2 p, IList<VillagerBrain> others)
        {
            if (others == null) return false;
            for (int i = 0; i < others.Count; i++)
            {
                VillagerBrain o = others[i];
                if (o == this || o.Hidden) continue;
                if ((o.Target - p).sqrMagnitude < GoalSpacing * GoalSpacing || (o.Pos - p).sqrMagnitude < GoalSpacing * GoalSpacing)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the map for two flee points and keeps the one farther from the threat.
        /// </summary>
        private Vector2 Flee(IVillageMap map, System.Random rng, Vector2 away, float front)
        {
            Vector2 first = map.FleeFrom(rng, Pos, away, front);
            Vector2 second = map.FleeFrom(rng, Pos, away, front);
            return (second - away).sqrMagnitude > (first - away).sqrMagnitude ? second : first;
        }

        private void GiveUpVisit()
        {
            State = VillagerState.Wander;
            Building = -1;
            Target = Pos;
            timer = 0.5f;
            visitDoor = Unset;
        }

        /// <summary>
        /// Keeps p only if its depth is more than 0.5 above the front; otherwise the villager stays
        /// where it is.
        /// </summary>
        private Vector2 DryOrHere(IVillageMap map, Vector2 p, float front)
        {
            return map.Depth(p) > front + 0.5f ? p : Pos;
        }

        /// <summary>
        /// Sums legs from Pos through the remaining waypoints, or gives the straight distance when
        /// no route for this Target is left.
        /// </summary>
        private float RouteLeft()
        {
            if (Target != routedTo || routeAt >= route.Count) return (Target - Pos).magnitude;
            float total = 0f;
            Vector2 from = Pos;
            for (int i = routeAt; i < route.Count; i++)
            {
                total += (route[i] - from).magnitude;
                from = route[i];
            }
            return total;
        }

        /// <summary>
        /// On success Target becomes the route's last point, spotAt follows when it was the spot,
        /// and visitBest becomes infinity so Tick counts the new route as progress.
        /// </summary>
        private bool Plan(IVillageMap map)
        {
            routeAt = 0;
            if (!map.Route(Pos, Target, route) || route.Count == 0)
            {
                route.Clear();
                return false;
            }
            Vector2 asked = Target;
            Target = route[route.Count - 1];
            if (asked == spotAt) spotAt = Target;
            routedTo = Target;
            visitBest = float.PositiveInfinity;
            return true;
        }

        /// <summary>
        /// An unreachable target stops the villager: a visit is abandoned, anything else targets
        /// the current position.
        /// </summary>
        private void NoRoute()
        {
            Moving = false;
            route.Clear();
            routeAt = 0;
            if (State == VillagerState.Visit) GiveUpVisit();
            else Target = Pos;
            routedTo = Target;
        }

        /// <summary>
        /// Spends this step's travel budget along the route, passing several short waypoints in one
        /// step if budget allows; sets Heading, want, Face and Walked and records restAt on
        /// arrival.
        /// </summary>
        private void Move(in VillageInputs io, IVillageMap map)
        {
            Moving = !Arrived();
            Heading = Vector2.zero;
            want = Vector2.zero;
            if (!Moving)
            {
                route.Clear();
                routeAt = 0;
                routedTo = Target;
                restAt = Target;
                return;
            }
            if (Target != routedTo && !Plan(map))
            {
                NoRoute();
                return;
            }

            float budget = (State == VillagerState.Panic || map.Depth(Pos) <= io.Front + 0.05f ? RunSpeed : WalkSpeed) * io.Dt;
            Vector2 bend = avoid + sep * SepWeight;
            while (budget > 1e-06f && routeAt < route.Count)
            {
                Vector2 toNext = route[routeAt] - Pos;
                float dist = toNext.magnitude;
                if (dist < 1e-05f)
                {
                    routeAt++;
                    continue;
                }
                // want keeps the step's first route direction, which Avoid uses as the planned
                // heading.
                if (want == Vector2.zero) want = toNext / dist;

                // A bend is tried only when the waypoint lies beyond this step's reach; it spends
                // the whole budget and must still head forward onto walkable ground, otherwise the
                // straight step below is used.
                if (bend.sqrMagnitude > 1e-06f && dist > budget)
                {
                    Vector2 dir = (toNext / dist + bend).normalized;
                    Vector2 bent = Pos + dir * budget;
                    if (Vector2.Dot(dir, toNext) > 0f && map.Walkable(bent))
                    {
                        if (Mathf.Abs(dir.x) > 0.001f) Face = dir.x > 0f ? 1 : -1;
                        Heading = dir;
                        Pos = bent;
                        Walked += budget;
                        break;
                    }
                }

                float step = Mathf.Min(dist, budget);
                Vector2 next = Pos + toNext / dist * step;
                // Blocked straight step: slide along a walkable axis, preferring x when both are
                // and x covers at least as much; sliding ends the step.
                if (!map.Walkable(next))
                {
                    Vector2 alongX = new Vector2(next.x, Pos.y);
                    Vector2 alongY = new Vector2(Pos.x, next.y);
                    bool canX = Mathf.Abs(next.x - Pos.x) > 1e-05f && map.Walkable(alongX);
                    bool canY = Mathf.Abs(next.y - Pos.y) > 1e-05f && map.Walkable(alongY);
                    if (canX || canY)
                    {
                        Vector2 slide = canX && (!canY || Mathf.Abs(next.x - Pos.x) >= Mathf.Abs(next.y - Pos.y)) ? alongX : alongY;
                        if (Mathf.Abs(slide.x - Pos.x) > 0.0001f) Face = slide.x > Pos.x ? 1 : -1;
                        Heading = (slide - Pos).normalized;
                        Walked += (slide - Pos).magnitude;
                        Pos = slide;
                        break;
                    }
                    // With no slide possible, replanning happens at most once per ReplanEvery, or
                    // when the clock went back.
                    if (io.Now - lastReplan < ReplanEvery && io.Now >= lastReplan) break;
                    lastReplan = io.Now;
                    if (!Plan(map)) break;
                }
                else
                {
                    if (Mathf.Abs(next.x - Pos.x) > 0.0001f) Face = next.x > Pos.x ? 1 : -1;
                    Heading = toNext / dist;
                    Pos = next;
                    budget -= step;
                    Walked += step;
                    // The waypoint counts as reached only when the whole remaining leg fit in the
                    // budget.
                    if (step >= dist) routeAt++;
                }
            }

            if (Arrived()) restAt = Target;
            // A used-up route that didn't reach Target clears routedTo so the next Move plans
            // again.
            if (routeAt >= route.Count && !Arrived()) routedTo = Unset;
        }
    }

    /// <summary>
    /// default has Any false, meaning no water found; the constructor always sets Any.
    /// </summary>
    public readonly struct WaterReading
    {
        public readonly bool Any;
        public readonly float Distance;
        public readonly Vector2 Point;
        public WaterReading(float distance, Vector2 point) { Any = true; Distance = distance; Point = point; }
    }

    public static class WaterWatch
    {
        /// <summary>
        /// Grid cells with a count below this are not treated as water.
        /// </summary>
        public const uint MinCount = 2;

        // Builds a throwaway index over the band and asks it once.
        public static WaterReading Nearest(uint[] counts, Vector2Int dims, float cell, Vector2 origin, Rect baseRect, float range)
        {
            return new WaterMap().Build(counts, dims, cell, origin, baseRect, range);
        }
    }

    // A uniform hash of the water cells near the base, built once from the count grid.
    // Only cells that qualify are kept (count >= MinCount, and within `range` of the
    // base).
    public sealed class WaterMap
    {
        public const float Bucket = 1f;

        public bool Any { get; private set; }

        /// <summary>
        /// Clears every slot of has, including any past the current w × h.
        /// </summary>
        public void Clear()
        {
            Any = false;
            Array.Clear(has, 0, has.Length);
        }

        // Build clears first, so the early returns below never leave a prior level's map.
        // Sized to cover the base with `range` of margin.
        private Vector2 origin;
        private int w, h;
        private Vector2[] rep = new Vector2[0];
        private bool[] has = new bool[0];
        /// <summary>
        /// Keeps count-grid cells with at least MinCount within range of the rectangle, storing the
        /// first kept cell of each bucket as its representative, and returns the nearest kept cell
        /// or a default reading.
        /// </summary>
        public WaterReading Build(uint[] counts, Vector2Int dims, float cell, Vector2 gridOrigin, Rect baseRect, float range)
        {
            origin = baseRect.min - Vector2.one * range;
            w = Mathf.Max(1, Mathf.CeilToInt((baseRect.width + 2f * range) / Bucket));
            h = Mathf.Max(1, Mathf.CeilToInt((baseRect.height + 2f * range) / Bucket));
            // Arrays only grow, so a smaller later map reuses the larger ones.
            if (has.Length < w * h) { has = new bool[w * h]; rep = new Vector2[w * h]; }
            Clear();
            if (counts == null || dims.x <= 0 || dims.y <= 0 || counts.Length < dims.x * dims.y) return default;

            // Cell index bounds of the widened rectangle, clamped to the grid.
            int i0 = Mathf.Clamp(Mathf.FloorToInt((baseRect.xMin - range - gridOrigin.x) / cell), 0, dims.x - 1);
            int i1 = Mathf.Clamp(Mathf.FloorToInt((baseRect.xMax + range - gridOrigin.x) / cell), 0, dims.x - 1);
            int j0 = Mathf.Clamp(Mathf.FloorToInt((baseRect.yMin - range - gridOrigin.y) / cell), 0, dims.y - 1);
            int j1 = Mathf.Clamp(Mathf.FloorToInt((baseRect.yMax + range - gridOrigin.y) / cell), 0, dims.y - 1);

            float best = float.MaxValue;
            Vector2 bestAt = default;
            for (int j = j0; j <= j1; j++)
            {
                for (int i = i0; i <= i1; i++)
                {
                    if (counts[j * dims.x + i] < WaterWatch.MinCount) continue;
                    var c = gridOrigin + new Vector2((i + 0.5f) * cell, (j + 0.5f) * cell);
                    // Distance from the cell centre to the rectangle, zero inside it: rectangle x
                    // from 0 to 4 and centre x 6 give Max3(-6, 0, 2) = 2.
                    float dxb = Max3(baseRect.xMin - c.x, 0f, c.x - baseRect.xMax);
                    float dyb = Max3(baseRect.yMin - c.y, 0f, c.y - baseRect.yMax);
                    float d = Mathf.Sqrt(dxb * dxb + dyb * dyb);
                    if (d > range) continue;
                    if (d < best) { best = d; bestAt = c; }

                    int b = Mathf.Clamp(Mathf.FloorToInt((c.x - origin.x) / Bucket), 0, w - 1)
                          + Mathf.Clamp(Mathf.FloorToInt((c.y - origin.y) / Bucket), 0, h - 1) * w;
                    // Scanning runs from low j then low i, so the first kept cell in that order
                    // represents the bucket.
                    if (!has[b]) { has[b] = true; rep[b] = c; Any = true; }
                }
            }
            return best <= range ? new WaterReading(best, bestAt) : default;
        }

        public static float Max3(float a, float b, float c)
        {
            float m = a;
            if (b > m) m = b;
            if (c > m) m = c;
            return m;
        }

        // The nearest indexed cell within `range` of p, searching only the buckets
        // the range can reach.
        public WaterReading Nearest(Vector2 p, float range)
        {
            if (!Any) return default;
            int i0 = Mathf.Max(0, Mathf.FloorToInt((p.x - range - origin.x) / Bucket));
            int i1 = Mathf.Min(w - 1, Mathf.FloorToInt((p.x + range - origin.x) / Bucket));
            int j0 = Mathf.Max(0, Mathf.FloorToInt((p.y - range - origin.y) / Bucket));
            int j1 = Mathf.Min(h - 1, Mathf.FloorToInt((p.y + range - origin.y) / Bucket));

            float best = range * range;
            int at = -1;
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    int b = j * w + i;
                    if (!has[b]) continue;
                    float d2 = (rep[b] - p).sqrMagnitude;
                    if (d2 <= best) { best = d2; at = b; }
                }

            return at < 0 ? default : new WaterReading(Mathf.Sqrt(best), rep[at]);
        }
    }

    public sealed class WaterlinePlan
    {
        /// <summary>
        /// Builds a new list on each call, one rectangle per bag in list order.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<Rect> Blockers()
        {
            var r = new System.Collections.Generic.List<Rect>(bags.Count);
            foreach (var bag in bags) r.Add(Waterline.BagRect(bag));
            return r;
        }
        public List<Bag> bags = new();
    }
}
