/*
 * Runs a guided first level as a state machine over Step. Each frame, Tick points a marker card at
 * the rift, the base, a build slot, a scanned placement spot, an aim point, the start button and
 * then the fireball slot, and it moves on after clicks, camera movement, placements and casts.
 * Build must run first: it wires the marker's callbacks, takes the HUD rects and sets Active. Tick
 * then follows the build controller's Placed event, locks all but one placeable kind, and lends a
 * BuildGuide to the controller until the fireball step. Skip, Finish and EndCard detach it, which
 * restores the earlier locks, drops the hold and clears Active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.Abilities;
using WaterTD.Buildables;
using WaterTD.Localization;
using WaterTD.Meta;
using WaterTD.Terrain;

namespace WaterTD.Game
{
    public class Tutorial
    {
        /// <summary>
        /// Declaration order matters: checks such as Current &gt;= Step.Start or Current &lt;
        /// Step.Playing compare positions, so inserting a member changes which steps those checks
        /// cover.
        /// </summary>
        public enum Step
        {
            Intro,
            Rift,
            Base,
            Pan,
            Turret,
            Spot,
            Aim,
            Start,
            Fireball,
            Damage,
            Playing,
            EndCard,
            Done
        }

        /// <summary>
        /// With no initializer this starts at Intro, the enum's zero value.
        /// </summary>
        public Step Current { get; private set; }
        public const float RiftMarkSize = 72f;
        public const float AimMarkSize = 48f;
        public const float HitSeconds = 6f;

        /// <summary>
        /// Set by Build and cleared by Detach, but only when it still refers to the instance being
        /// detached.
        /// </summary>
        public static Tutorial Active;

        /// <summary>
        /// Clears the static at subsystem registration, so a tutorial from an earlier play session
        /// does not carry over when the domain is not reloaded between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlaySession()
        {
            Active = null;
        }

        /// <summary>
        /// These texts are looked up on every read rather than cached, so each card uses the
        /// strings current when it is laid out.
        /// </summary>
        public static string IntroBody => Loc.T("tut.intro.body");
        public static string SkipTitle => Loc.T("tut.skip.title");
        public static string SkipBody => Loc.T("tut.skip.body");
        public static string SkipLabel => Loc.T("tut.skip");
        public static string SkipYes => Loc.T("tut.skip_yes");
        public static string SkipBack => Loc.T("common.back");
        public static string RiftBody => Loc.F("tut.rift.body", ("sign", CardIcons.Sign));
        public static string BaseBody => Loc.T("tut.base.body");
        public static string PanBody => Loc.F("tut.pan.body", ("arrows", CardIcons.Key(KeyNames.Camera)), ("mmb", CardIcons.Mmb));
        public static string TurretBody => Loc.F("tut.turret.body", ("key", CardIcons.Key("1")), ("lmb", CardIcons.Lmb));
        public static string AimBody => Loc.F("tut.aim.body", ("lmb", CardIcons.Lmb));
        public static string StartBody => Loc.F("tut.start.body", ("start", Loc.T("hud.start")), ("space", CardIcons.Key(KeyNames.Space)));
        public static string StartWarn => Loc.T("tut.start.warn");
        /// <summary>
        /// The key glyph comes from the ability bar's label for the given slot, so the text follows
        /// whichever slot holds the fireball.
        /// </summary>
        public static string FireballBody(int slot) =>
            Loc.F("tut.fireball.body", ("key", CardIcons.Key(AbilityBarView.LabelFor(slot))), ("lmb", CardIcons.Lmb));
        public static string HitBody => Loc.T("tut.hit.body");
        public static string LossBody => Loc.T("tut.loss.body");
        public static string WinTitle => Loc.T("tut.win.title");
        public static string WinBody => Loc.T("tut.win.body");
        public static string ClearBody => Loc.T("tut.clear.body");
        public static string NothingTitle => Loc.T("tut.nothing.title");
        public static string NothingBody => Loc.T("tut.nothing.body");

        public enum EndNote { Wait, None, Spend, Nothing }

        /// <summary>
        /// The checks run in order, so an unknown bank always means Wait and an unsaved result
        /// always means None, whatever else is true. For example, with the bank known, saved and
        /// paid 3, the result is Spend whether won or lost; with paid 0 it is None on a win and
        /// Nothing on a loss.
        /// </summary>
        public static EndNote EndNoteFor(bool won, bool bankKnown, bool saved, int paid)
        {
            if (!bankKnown) return EndNote.Wait;
            if (!saved) return EndNote.None;
            if (paid > 0) return EndNote.Spend;
            return won ? EndNote.None : EndNote.Nothing;
        }
        /// <summary>
        /// The marker, route and guide belong to this instance and are made once; Detach hides them
        /// but keeps them.
        /// </summary>
        readonly TutorialMarker marker = new TutorialMarker();
        readonly TutorialRoute route = new TutorialRoute();
        readonly BuildGuide guide = new BuildGuide();
        public BuildGuide Guide => guide;

        LevelController game;
        BuildBarView bar;
        AbilityBarView abilityBar;
        /// <summary>
        /// Scaled seconds spent in the fireball step before its card appears, compared against
        /// FireballWaitSeconds.
        /// </summary>
        float fireballWait;
        RectTransform startPlank;
        RectTransform hpBar;
        RectTransform counters;
        RectTransform timeRow;
        /// <summary>
        /// True once the current step's card has been laid out. Advance and OnSkip clear it so the
        /// next Tick lays the card out again.
        /// </summary>
        bool shown;
        /// <summary>
        /// Set by OnPlaced; Tick reads it to leave the turret and spot steps.
        /// </summary>
        bool placed;
        /// <summary>
        /// True while the skip check card is up. Next then confirms the skip, and any Advance
        /// clears it.
        /// </summary>
        bool confirming;
        BuildableKind placedKind;
        Vector3 placedAt;
        /// <summary>
        /// World point the player is asked to aim at, worked out in OnPlaced; it stays null when
        /// the scan line is unknown.
        /// </summary>
        Vector2? aimMark;
        /// <summary>
        /// Seconds left on the damage card, counted down with scaled time.
        /// </summary>
        float hitLeft;

        public void Build(Transform canvas, LevelController level, BuildBarView buildBar,
            RectTransform start, RectTransform hp, RectTransform counterRow = null,
            AbilityBarView abilities = null, RectTransform timeControls = null)
        {
            // DockFor runs before the bars are stored, but it hands the marker the ActionBar
            // method itself, which reads bar and abilityBar only when the marker asks.
            marker.Build(canvas);
            marker.Next = OnNext;
            marker.Skip = OnSkip;
            DockFor(Current);
            game = level;
            bar = buildBar;
            abilityBar = abilities;
            startPlank = start;
            hpBar = hp;
            counters = counterRow;
            timeRow = timeControls;
            Active = this;
            // Subscribes to the level's build controller now, so a placement made before the first
            // Tick is not missed.
            Watch(level != null ? level.Controller : null);
        }

        /// <summary>
        /// The wave may only be started from the start step onward; the earlier steps keep it
        /// closed.
        /// </summary>
        public bool AllowsStart => Current >= Step.Start;

        /// <summary>
        /// Intro, Rift and Base are the steps with a Next button. Pan also answers OnNext, but it
        /// moves on by itself once the camera has travelled far enough.
        /// </summary>
        public bool WantsNext => !confirming && (Current == Step.Intro || Current == Step.Rift || Current == Step.Base);
        public bool Confirming => confirming;

        public void OnNext()
        {
            // While the skip check is up, Next is its confirm button, so it ends the tutorial
            // instead of moving a step.
            if (confirming) { Skip(); return; }
            if (Current == Step.Intro) { Advance(Step.Rift); return; }
            if (Current == Step.Rift) { Advance(Step.Base); return; }
            if (Current == Step.Base) { Advance(Step.Pan); return; }
            if (Current == Step.Pan) Advance(Step.Turret);
        }

        public void OnSkip()
        {
            // From Playing on there is nothing left to skip. Before that, each press toggles the
            // check, so a second press backs out of it.
            if (Current >= Step.Playing) return;
            confirming = !confirming;
            shown = false;
        }

        public void Skip()
        {
            confirming = false;
            // Unlocks kinds and takes the guide off the controller before Detach drops the watched
            // controller reference.
            Release(watching);
            Advance(Step.Done);
            Detach();
            MetaHooks.TutorialSkipped?.Invoke();
        }

        public void Watch(BuildController c)
        {
            // The same controller is a no-op, so Placed is never subscribed twice.
            if (c == watching) return;
            if (watching != null) watching.Placed -= OnPlaced;
            watching = c;
            if (watching != null) watching.Placed += OnPlaced;
        }

        void OnPlaced(Buildable b)
        {
            // Set even for a null buildable, so the step still moves on; the kind, position and
            // aim mark are then left as they were.
            placed = true;
            if (b == null || b.Definition == null) return;
            placedKind = b.Definition.kind;
            placedAt = b.transform.position;
            // Walks from the pillar into the channel, out to its footprint radius plus its reach,
            // looking for open ground. The guide gets the mark at once rather than waiting for the
            // next Steer.
            aimMark = IntoChannel() is Vector2 ahead && watching != null
                ? AimMarkAlong(placedAt, ahead, watching.LandAt, b.Definition.footprintRadius + b.EffectiveStats.reach)
                : (Vector2?)null;
            if (aimMark.HasValue) guide.Toward = aimMark;
        }

        RectTransform ActionBar()
        {
            // The build bar wins while it is active; otherwise the ability bar is used. With
            // neither active the docked card has no anchor.
            if (bar != null && bar.Root != null && bar.Root.activeInHierarchy)
                return (RectTransform)bar.Root.transform;
            if (abilityBar != null && abilityBar.Root != null && abilityBar.Root.activeInHierarchy)
                return (RectTransform)abilityBar.Root.transform;
            return null;
        }

        // The refusal noted last and its sentence form, rebuilt only when the refusal changes.
        string noteSource, noteSentence;

        public void Note(string refusal)
        {
            // Compares references, not text, so only a new string object rebuilds the sentence;
            // the same object noted every frame costs nothing.
            if (!ReferenceEquals(refusal, noteSource))
            {
                noteSource = refusal;
                noteSentence = Sentence(refusal);
            }
            marker.Note(noteSentence);
        }

        /// <summary>
        /// An empty or null refusal gives null, which the marker gets in place of a sentence.
        /// </summary>
        public static string Sentence(string s) => string.IsNullOrEmpty(s) ? null : Loc.Capitalize(s);

        public bool OwnsHintLine => Current < Step.Playing;

        /// <summary>
        /// Undoes everything the tutorial holds on the game: kind locks, the guide, the wave hold,
        /// the route, the Placed subscription and the corner Skip. It can run more than once
        /// without harm to these, since each step checks what it holds.
        /// </summary>
        public void Detach()
        {
            Release(watching);
            if (game != null) game.Held = false;
            route.Show(false);
            if (watching != null) watching.Placed -= OnPlaced;
            watching = null;
            marker.ShowSkip(false);
            if (Active == this) Active = null;
        }

        public void Tick(LevelFlow flow, BuildController c, float scaledDt)
        {
            // Nothing per frame runs after the end card or Done; EndCard drives the marker itself.
            if (Current == Step.Done || Current == Step.EndCard) return;
            // Watching, locking, scanning and steering run before the scene wipe check, so the
            // spot scan keeps going during a wipe.
            Watch(c);
            ApplyLock(c);
            ScanForSpot(c);
            Steer(c);

            if (SceneWipe.Active)
            {
                route.Show(false);
                marker.Tick();
                return;
            }

            Camera cam = Camera.main;

            // Once a wave runs, move on to the fireball.
            if (Current < Step.Start && flow != null && flow.Phase != LevelPhase.Build)
            {
                // The wave started before the start step was reached, so locks and the guide are
                // given back before jumping ahead.
                Release(c);
                Advance(Step.Fireball);
            }
            // A placement made at the spot step or earlier skips ahead. For example, at Pan,
            // picking the place tool jumps straight to Spot, and placing a pillar that needs no
            // aim jumps to Start.
            if (Current <= Step.Spot && placed) Advance(AfterPlacing(c));
            else if (Current < Step.Turret && c != null && c.Tool == BuildTool.Place) Advance(Step.Spot);

            if (confirming)
            {
                // The check's own buttons are the choice asked for, so the corner Skip and
                // the route are set aside.
                marker.ShowSkip(false);
                route.Show(false);
                if (!shown)
                {
                    Point(() =>
                    {
                        marker.Warn(null);
                        marker.Planks(SkipYes, "button_dark", SkipBack, "button", true);
                        marker.Card(SkipTitle, SkipBody, true, true, true);
                    });
                }
                marker.Tick();
                return;
            }

            switch (Current)
            {
                case Step.Intro:
                    if (!shown) Point(() => marker.Card(null, IntroBody, true));
                    break;

                case Step.Rift:
                    Transform tear = game != null && game.FirstRift != null ? game.FirstRift.transform : null;
                    // Without a rift or a camera there is nothing to point at, so the step is
                    // passed over rather than left hanging.
                    if (tear == null || cam == null) { Advance(Step.Base); break; }
                    if (!shown)
                    {
                        Bounds tearBounds = game.FirstRift.MarkBounds;
                        Camera markCam = cam;
                        Transform mark = tear;
                        // The card keeps clear of the rift mouth merged with the first caution
                        // sign, and points at the sign when there is one. Otherwise it points at
                        // the rift's mark bounds when they have width and height, or else at a
                        // RiftMarkSize square on the rift's position.
                        Point(() =>
                        {
                            Bounds hit = game.FirstRift.MouthBounds;
                            if (game.CautionSigns != null && game.CautionSigns.SignBounds(0, out Bounds sign))
                            {
                                hit.Encapsulate(sign);
                                marker.AvoidWorld(hit.min, hit.max);
                                marker.PointAtWorldRect(sign.min, sign.max, markCam, null, RiftBody, true);
                            }
                            else
                            {
                                marker.AvoidWorld(hit.min, hit.max);
                                if (tearBounds.size.x > 0f && tearBounds.size.y > 0f) marker.PointAtWorldRect(tearBounds.min, tearBounds.max, markCam, null, RiftBody, true);
                                else marker.PointAtWorld(mark.position, markCam, RiftMarkSize, null, RiftBody, true);
                            }
                        });
                    }
                    break;

                case Step.Base:
                    // When the base bounds cannot be found, the base step is passed over.
                    if (cam == null || !BaseRect(out Vector3 bMin, out Vector3 bMax)) { Advance(Step.Pan); break; }
                    if (!shown)
                    {
                        Vector3 wMin = bMin, wMax = bMax;
                        Camera markCam = cam;
                        Point(() =>
                        {
                            // The card stays off the health bar and counters, and the health bar
                            // is marked as well.
                            marker.Avoid(hpBar, counters); marker.AlsoAt(hpBar);
                            marker.PointAtWorldRect(wMin, wMax, markCam, null, BaseBody, true);
                        });
                    }
                    break;

                case Step.Pan:
                    if (cam == null) { Advance(Step.Turret); break; }
                    if (!shown)
                    {
                        // The first frame records the view; later frames add the travel since the
                        // previous frame. For example, with an orthographic size of 5, panning 6
                        // units adds 6/10 = 0.6, which reaches PanEnough.
                        panFrom = cam.transform.position;
                        panOrtho = cam.orthographicSize;
                        panTravel = 0f;
                        Point(() => marker.CardDocked(PanBody));
                    }
                    else
                    {
                        panTravel += CameraTravel(panFrom, cam.transform.position, panOrtho, cam.orthographicSize);
                        panFrom = cam.transform.position;
                        panOrtho = cam.orthographicSize;
                        if (panTravel >= PanEnough) Advance(Step.Turret);
                    }
                    break;

                case Step.Turret:
                    // Holding the allowed kind ready to place moves on to the spot.
                    if (c != null && c.Tool == BuildTool.Place && c.PlaceDefinition != null) { Advance(Step.Spot); break; }
                    // A slot is only looked up while the tutorial's lock holds; without one, the
                    // step goes straight to the spot.
                    RectTransform slot = locked && bar != null ? bar.SlotRectOf(onlyKind) : null;
                    if (slot == null) { Advance(Step.Spot); break; }   // nothing to point at
                    if (!shown)
                    {
                        RectTransform turretSlot = slot;
                        Point(() => marker.PointAt(turretSlot, null, TurretBody));
                    }
                    break;

                case Step.Spot:
                    // Put the kind down again and the slot is pointed at once more.
                    if (c != null && c.Tool != BuildTool.Place && locked && bar != null
                        && bar.SlotRectOf(onlyKind) != null) { Advance(Step.Turret); break; }
                    if (cam == null) break;
                    if (spotFound && !shown)
                    {
                        // The square may have filled since it was found; look again if so.
                        if (!SpotStillGood(c)) { RestartScan(); break; }
                        // The marked square is 3 by 3 units centred on the spot, the same square
                        // Steer hands to the guide.
                        Vector3 half = new Vector3(3f, 3f, 0f) * 0.5f;
                        Camera markCam = cam;
                        Point(() => marker.PointAtWorldRect((Vector3)spot - half, (Vector3)spot + half, markCam, null, TurretBody, false));
                    }
                    break;

                case Step.Aim:
                    // The placed pillar is gone again: back to the spot.
                    if (c != null && !c.Aiming && c.PlacedOf(placedKind) == 0) { placed = false; Advance(Step.Spot); break; }
                    // Aiming has ended, or cannot be shown, so move on to starting the wave.
                    if (cam == null || c == null || !c.Aiming) { Advance(Step.Start); break; }
                    if (!shown)
                    {
                        Camera markCam = cam;
                        Point(() =>
                        {
                            // Keep the card off the placed pillar.
                            Vector3 stone = new Vector3(1.5f, 1.5f, 0f);
                            marker.AvoidWorld(placedAt - stone, placedAt + stone);
                            marker.PointAtWorld(AimTarget(), markCam, AimMarkSize, null, AimBody);
                        });
                    }
                    break;

                case Step.Start:
                    // The wave began from some other input, so skip straight to the fireball.
                    if (flow != null && flow.Phase != LevelPhase.Build) { Release(c); Advance(Step.Fireball); break; }
                    if (startPlank == null) { Advance(Step.Fireball); break; }
                    if (!shown)
                    {
                        Point(() =>
                        {
                            marker.Warn(StartWarn);
                            marker.PointAt(startPlank, null, StartBody);
                        });
                    }
                    break;

                case Step.Fireball:
                    TickFireball(scaledDt);
                    break;

                case Step.Damage:
                    if (!shown)
                    {
                        // The card waits for the base's first damage. It is laid out directly
                        // rather than through Point, and it sets shown itself so the countdown
                        // starts.
                        if (game != null && game.TookBaseDamage)
                        {
                            if (hpBar == null) { Advance(Step.Playing); break; }
                            marker.Avoid(counters, timeRow);
                            marker.Arrowless();
                            marker.PointAt(hpBar, null, HitBody);
                            shown = true; hitLeft = HitSeconds;
                        }
                    }
                    else if ((hitLeft -= scaledDt) <= 0f)
                    {
                        Advance(Step.Playing);
                    }
                    break;
            }
            // Refreshed every frame, so the corner Skip disappears from Playing on and while the
            // check is up.
            marker.ShowSkip(!confirming && Current < Step.Playing);
            marker.Tick();
            TickRoute();
        }

        // The route from the rift to the base shows once the rift card is up and through the base step.
        void TickRoute()
        {
            bool want = Current == Step.Base || (Current == Step.Rift && shown);
            // Built only once, when first wanted and the level, terrain and rift all exist; a
            // missing river is passed on as null.
            if (want && !route.Built && game != null && game.Level != null && game.Level.terrain != null && game.FirstRift != null)
                route.Build(game.River?.Current,
                    game.FirstRift.MouthBounds.center,
                    BasePlacer.BaseCentroid(game.Level.terrain));
            route.Show(want);
            route.Tick();
        }

        // How far a view has travelled: a pan in multiples of the tighter view's height, plus
        // a zoom as the log of the size change.
        public static float CameraTravel(Vector2 from, Vector2 to, float orthoFrom, float orthoTo)
        {
            // Sizes are held at 0.01 or more, so neither the division nor the log sees zero. For
            // example, from (0,0) to (4,0) at size 5 gives 4/10 = 0.4, and zooming from 5 to 10
            // adds log 2, about 0.69.
            float a = Mathf.Max(0.01f, orthoFrom), b = Mathf.Max(0.01f, orthoTo);
            return (to - from).magnitude / (2f * Mathf.Min(a, b)) + Mathf.Abs(Mathf.Log(b / a));
        }

        // Drive the fireball step: wait a beat for the wave, then mark the fireball slot and
        // hold the game until a fireball is cast.
        void TickFireball(float scaledDt)
        {
            AbilityController ab = game != null ? game.Abilities : null;
            int slot = FireballSlot(ab);
            RectTransform rect = abilityBar != null ? abilityBar.SlotRect(slot) : null;
            // With no fireball slot, or a locked one, there is nothing to teach, so the step moves
            // on to damage.
            if (rect == null || ab.Locked(slot)) { Advance(Step.Damage); return; }
            // A fireball cast since the step began releases the hold and moves on.
            if (fireballCasts < 0) fireballCasts = ab.CastsOf(AbilityKind.Fireball);
            if (ab.CastsOf(AbilityKind.Fireball) > fireballCasts)
            {
                game.Held = false;
                Advance(Step.Damage);
                return;
            }
            if (!shown)
            {
                fireballWait += scaledDt;
                // The card waits FireballWaitSeconds, or less if the base is hit first, and also
                // for the slot to be visible on screen.
                if (!(fireballWait >= FireballWaitSeconds || game.TookBaseDamage) || !rect.gameObject.activeInHierarchy) return;
                RectTransform r = rect; int idx = slot;
                Point(() => marker.PointAt(r, null, FireballBody(idx)));
            }
            // The hold is reapplied every frame until a cast, except while the game is paused.
            if (!game.Paused) game.Held = true;
        }

        // The first fireball slot, or -1.
        static int FireballSlot(AbilityController ab)
        {
            // Returns the index of the first ability whose kind is Fireball.
            if (ab == null) return -1;
            for (int i = 0; i < ab.Abilities.Count; i++)
                if (ab.Abilities[i].Definition.kind == AbilityKind.Fireball) return i;
            return -1;
        }

        // Seconds to wait before the card, giving the wave a beat to take hold.
        public const float FireballWaitSeconds = 1.5f;

        // The side of the scan line away from the placed pillar, turned back upstream.
        Vector2? IntoChannel()
        {
            // Null until the scan line is set up.
            if (!scanSet || scanDir == Vector2.zero) return null;
            // Picks the perpendicular pointing away from the pillar's side of the line, then tilts
            // it back by AimUpstreamDegrees. At 15°, the result is side × 0.966 minus the scan
            // direction × 0.259.
            Vector2 side = Vector2.Dot((Vector2)placedAt - scanFrom, scanPerp) >= 0f ? -scanPerp : scanPerp;
            float tilt = AimUpstreamDegrees * Mathf.Deg2Rad;
            return side * Mathf.Cos(tilt) - scanDir * Mathf.Sin(tilt);
        }

        BuildController watching;
        /// <summary>
        /// The one kind left placeable by ApplyLock; it is null when every kind was already locked.
        /// </summary>
        BuildableDefinition onlyDef;
        BuildableKind onlyKind;
        bool locked, lockApplied;
        /// <summary>
        /// The locks the controller had before the tutorial, restored by Unlock.
        /// </summary>
        readonly List<BuildableKind> wasLocked = new List<BuildableKind>();

        /// <summary>
        /// The guide and the kind lock hold only before the fireball step.
        /// </summary>
        public bool Guiding => Current < Step.Fireball;

        void Steer(BuildController c)
        {
            if (c == null) return;
            if (!Guiding) { Release(c); return; }
            // The guide shows its waiting state while the spot scan for the allowed kind is still
            // running.
            guide.Waiting = onlyDef != null && !scanDone;
            if (spotFound) { float r = 1.5f; guide.Square = new Rect(spot.x - r, spot.y - r, 3f, 3f); }
            else guide.Square = null;
            Transform tear = game != null && game.FirstRift != null ? game.FirstRift.transform : null;
            // Points toward the aim mark when there is one, otherwise toward the rift.
            guide.Toward = aimMark ?? (tear != null ? (Vector2?)tear.position : null);
            // Assigned only when it differs, so the controller is not given the same guide every
            // frame.
            if (c.Guide != guide) c.Guide = guide;
        }

        void Release(BuildController c)
        {
            Unlock(c);
            // Clears the controller's guide only if it is still this one, leaving any other guide
            // alone.
            if (c != null && ReferenceEquals(c.Guide, guide)) c.Guide = null;
        }

        // Lock every placeable kind but the first unlocked one, remembering the locks there were.
        void ApplyLock(BuildController c)
        {
            // Runs once; lockApplied is set even when no kind turns out to be unlocked.
            if (lockApplied || c == null || c.Placeable == null || c.Placeable.Count == 0) return;
            lockApplied = true;
            foreach (BuildableDefinition d in c.Placeable)
                if (d != null && !c.KindLocked(d.kind)) { onlyDef = d; break; }
            if (onlyDef == null) return;
            onlyKind = onlyDef.kind;
            // For example, with placeable A, B and C and B already locked, A becomes the only
            // kind, wasLocked is [B] and the new lock list is [B, C].
            wasLocked.Clear(); wasLocked.AddRange(c.LockedKinds());
            List<BuildableKind> keep = new List<BuildableKind>(wasLocked);
            foreach (BuildableDefinition d in c.Placeable)
                if (d != null && d.kind != onlyKind && !keep.Contains(d.kind)) keep.Add(d.kind);
            c.SetLockedKinds(keep);
            locked = true;
        }

        // Restore the locks there were before the tutorial.
        void Unlock(BuildController c)
        {
            // Does nothing unless ApplyLock actually locked, so calling it again does not
            // overwrite later changes to the locks.
            if (!locked || c == null) return;
            locked = false;
            c.SetLockedKinds(wasLocked);
        }

        bool BaseRect(out Vector3 min, out Vector3 max)
        {
            // On failure both outputs are zero. On success the 2D bounds become points with a z of
            // zero.
            min = max = Vector3.zero;
            TerrainLevelAsset terrain = game != null && game.Level != null ? game.Level.terrain : null;
            if (terrain == null || !BasePlacer.TryBaseBounds(terrain, out Vector2 lo, out Vector2 hi)) return false;
            min = lo;
            max = hi;
            return true;
        }

        // Sideways offsets tried at each step along the line from the spawn to the base.
        public static readonly float[] SpotOffsets = { 2.5f, -2.5f, 3.5f, -3.5f, 4.5f, -4.5f };
        public const float SpotStart = 8f, SpotStep = 1f, SpotRing = 3f, SpotStopShort = 3f;
        /// <summary>
        /// At most two candidate points are tested per Tick; in the strict pass, each one costs
        /// nine placement tests.
        /// </summary>
        public const int ScansPerTick = 2;
        float scanAt;
        int scanOff, scanPass;
        Vector2 scanFrom, scanDir, scanPerp;
        Vector2 spot;
        float scanLen;
        bool scanSet, scanDone, spotFound, spotStrict;

        void ScanForSpot(BuildController c)
        {
            if (scanDone || c == null || onlyDef == null) return;
            // Waits for the ground to settle so placement tests see the final terrain.
            if (!c.GroundSettled) return;
            if (!scanSet)
            {
                scanSet = true;
                LevelAsset asset = game != null ? game.Level : null;
                if (asset == null || asset.spawnZones == null || asset.spawnZones.Length == 0 || asset.terrain == null)
                { scanDone = true; return; }
                // Scans from the first spawn zone's centre toward the base centroid. A line of 11
                // units or less ends the scan with no spot.
                scanFrom = asset.spawnZones[0].center;
                Vector2 to = BasePlacer.BaseCentroid(asset.terrain) - scanFrom;
                scanLen = to.magnitude;
                if (scanLen <= SpotStart + 3f) { scanDone = true; return; }
                scanDir = to / scanLen; scanPerp = new Vector2(-scanDir.y, scanDir.x);
                scanAt = SpotStart;
            }
            for (int i = 0; i < ScansPerTick; i++)
            {
                // Candidates stop SpotStopShort before the base.
                if (scanAt > scanLen - SpotStopShort)
                {
                    // Nothing passed with its whole ring clear; go again accepting a single point.
                    if (scanPass == 0) { scanPass = 1; scanAt = SpotStart; scanOff = 0; }
                    else { scanDone = true; return; }
                    continue;
                }
                Vector2 at = scanFrom + scanDir * scanAt + scanPerp * SpotOffsets[scanOff];
                bool strict = scanPass == 0;
                // The first pass needs the whole 3 by 3 grid around the point to accept placement;
                // the second needs only the point. A failed candidate tries the next offset, and
                // after all six moves one unit further along. For example, at 8 the offsets 2.5,
                // -2.5, 3.5, -3.5, 4.5 and -4.5 are tried before moving on to 9.
                if (!(strict
                    ? SpotHolds(q => c.CanPlaceAt(onlyDef, q, guided: false), at)
                    : c.CanPlaceAt(onlyDef, at, guided: false)))
                { if (++scanOff >= SpotOffsets.Length) { scanOff = 0; scanAt++; } continue; }
                spot = at;
                spotStrict = strict;
                spotFound = true; scanDone = true;
                return;
            }
        }

        // True when the found spot still takes the pillar, by the same test that found it.
        bool SpotStillGood(BuildController c)
        {
            if (c == null || onlyDef == null) return false;
            // Uses the strict or single-point test according to the pass that found the spot.
            if (!spotStrict) return c.CanPlaceAt(onlyDef, spot, guided: false);
            return SpotHolds(q => c.CanPlaceAt(onlyDef, q, guided: false), spot);
        }
        public Vector2 Spot => spot;

        // Abandon the found square and scan again.
        void RestartScan()
        {
            // Clearing scanSet makes the next scan rebuild its line and start again from
            // SpotStart.
            scanSet = scanDone = spotFound = false;
            scanOff = 0;
            scanPass = 0;
        }

        // True when every point of a three by three grid at half the ring's pitch around p is accepted.
        public static bool SpotHolds(System.Func<Vector2, bool> accepts, Vector2 p)
        {
            if (accepts == null) return false;
            // With SpotRing at 3 the pitch is 1.5, so the nine points sit at -1.5, 0 and +1.5 on
            // each axis: the corners, edge midpoints and centre of the marked square.
            float pitch = SpotRing * 0.5f;
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                    if (!accepts(p + new Vector2(dx * pitch, dy * pitch))) return false;
            return true;
        }

        public const float PanEnough = 0.6f;
        Vector2 panFrom;
        float panOrtho, panTravel;
        /// <summary>
        /// -1 means the baseline cast count has not been read yet.
        /// </summary>
        int fireballCasts = -1;

        public const float AimMarkReach = 9f;
        public const float AimUpstreamDegrees = 15f;
        public const float AimMarchStep = 0.25f;
        public const float AimTurretClear = 1.5f;

        // Walks from the pillar along dir and marks the middle of the first stretch the land
        // test calls false; with none found, a point within reach.
        public static Vector2 AimMarkAlong(Vector2 from, Vector2 dir, System.Func<Vector2, bool?> land, float far)
        {
            // A null land answer stops the walk, taking the result from the stretch seen so far.
            // For example, ground from 0.25 to 1.0, water from 1.25 to 2.0 and ground at 2.25 give
            // a mark at (1.25 + 2.25) / 2 = 1.75 along dir. Water that runs to far gives the
            // midpoint of the opening and far. No water at all gives min(9, far).
            dir = dir.normalized;
            float open = -1f;
            for (float d = AimMarchStep; d <= far; d += AimMarchStep)
            {
                bool? ground = land(from + dir * d);
                if (!ground.HasValue) break;
                if (open < 0f)
                {
                    if (ground == false) open = d;
                }
                else if (ground.Value)
                {
                    return from + dir * ((open + d) * 0.5f);
                }
            }
            if (open >= 0f) return from + dir * ((open + far) * 0.5f);
            return from + dir * Mathf.Min(AimMarkReach, far);
        }

        Vector3 AimTarget()
        {
            // The aim mark is lifted to the pillar's depth.
            if (aimMark is Vector2 mark) return new Vector3(mark.x, mark.y, placedAt.z);
            Transform tear = game != null && game.FirstRift != null ? game.FirstRift.transform : null;
            if (tear == null) return placedAt;
            Vector3 toward = tear.position - placedAt;
            toward.z = 0f;
            float length = toward.magnitude;
            if (length < 0.01f) return placedAt;
            // With no mark, aims toward the rift at 60% of the distance, capped at AimMarkReach.
            // For example, a rift 20 away gives 9 units; one 10 away gives 6.
            return placedAt + toward * (Mathf.Min(AimMarkReach, length * 0.6f) / length);
        }

        Step AfterPlacing(BuildController c)
        {
            // Only kinds that need a second click, while the controller is still aiming, get the
            // aim step.
            if (c == null || !c.Aiming || !BuildRules.NeedsSecondClick(placedKind)) return Step.Start;
            return Step.Aim;
        }

        public void LookAway()
        {
            // Hides the marker only on the end card; earlier steps keep theirs.
            if (Current == Step.EndCard) marker.Hide();
        }

        public void EndCard(bool won, GameObject card, RectTransform skillTreePlank, RectTransform retryPlank,
            bool bankKnown, bool saved, int paid)
        {
            if (Current == Step.Done) return;
            // The first call switches to the end card and detaches; later calls skip that part.
            if (Current != Step.EndCard)
            {
                Advance(Step.EndCard);
                Detach();
                marker.Lift();
            }
            EndNote note = EndNoteFor(won, bankKnown, saved, paid);
            // A loss with nothing paid points at retry; every other note that shows a card points
            // at the skill tree.
            RectTransform plank = note == EndNote.Nothing ? retryPlank : skillTreePlank;
            // The note is laid out once: only when nothing is showing yet, the card has faded in
            // and the plank is active.
            if (!marker.Showing && (note == EndNote.Spend || note == EndNote.Nothing)
                && Settled(card) && plank != null && plank.gameObject.activeInHierarchy)
            {
                marker.Outside(card.transform as RectTransform);
                marker.BesideRight();
                marker.Compact();
                if (note == EndNote.Nothing) marker.PointAt(plank, NothingTitle, NothingBody);
                else marker.PointAt(plank, won ? WinTitle : null, won ? WinBody : LossBody);
            }
            marker.Tick();
        }

        // True once the card has faded fully in, or has nothing to fade.
        internal static bool Settled(GameObject card)
        {
            if (card == null) return false;
            CanvasGroup group = card.GetComponent<CanvasGroup>();
            // A card with no CanvasGroup counts as settled at once.
            return group == null || group.alpha >= 0.99f;
        }

        public void Finish()
        {
            if (Current == Step.Done) return;
            Advance(Step.Done);
            Detach();
        }

        void Point(Action show)
        {
            // The card is laid out first, and only then is the step marked as shown.
            show();
            shown = true;
        }

        void Advance(Step step)
        {
            // Moving between the slot and the spot keeps the card up.
            bool keep = (Current == Step.Turret && step == Step.Spot) || (Current == Step.Spot && step == Step.Turret);
            Current = step;
            confirming = false;
            shown = false;
            if (!keep) marker.Hide();
            DockFor(step);
        }

        /// <summary>
        /// Rift through Damage dock the card above the action bar; Intro and the steps from Playing
        /// on do not.
        /// </summary>
        public static bool Docks(Step step) => step >= Step.Rift && step <= Step.Damage;

        void DockFor(Step step)
        {
            // Passes the method itself, so the anchor is chosen each time the marker reads it.
            marker.DockAbove(Docks(step) ? ActionBar : (Func<RectTransform>)null);
        }
    }
}
