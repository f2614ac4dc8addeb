/*
 * Plays the game's real scenes end to end. A Host runs text commands (frame steps, mouse moves,
 * presses, keys), and each fact checks the lines on screen, the active buildables and the save
 * file. The constructor boots the host and points the engine's paths at a fresh temporary
 * directory. Returning writes its save before Menu loads the Menu scene, and the clicks and waits
 * then follow the order the screens appear in. The engine collection keeps these facts from
 * running in parallel with others in it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using WaterTD.Buildables;
using WaterTD.Game;
using WaterTD.Meta;
using WaterTD.Player;
using Xunit;

namespace WaterTD.Tests
{
    // The level map, a level and the skill tree, played through the player's own scenes as the
    // player joins them.
    [Collection("engine")]
    public class LevelJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so each one gets its own host and directory.
        /// </summary>
        readonly Host host = new Host(new StringWriter());
        readonly string dir = TempDir.Make();

        public LevelJobTests()
        {
            Host.Boot();
            Engine.SetPaths(dir);
            // timeScale is static and one fact plays at 2X, so it is set back to 1 for the next.
            Time.timeScale = 1f;
        }

        // A returning player's save: level 1 cleared, points in hand, the fan, reinforce (its guide
        // seen), the cannon and double speed bought.
        void Returning()
        {
            var save = new SaveData { lastTreeVersion = Resources.Load<SkillTreeAsset>("SkillTree").treeVersion,
                basicPoints = 12, clearPoints = 1, tutorialDone = true };
            // Two attempts are banked here, so a later restart brings the count to 3.
            save.levels.Add(new LevelRecord { levelName = "Level1", attempts = 2, cleared = true });
            save.unlocksSeen.AddRange(new[] { "Level1", "Level2" });
            save.hintsSeen.Add(Hints.ReinforceHowTo);
            foreach (var id in new[] { "turret.auto.unlock", "ability.fireball.unlock", "turret.fan.unlock",
                                       "wall.unlock", "auto.cannon", "gen.fast_forward" })
                save.AddNodeRank(id);
            // A failed write would leave the facts on a new game, so the write is asserted.
            Assert.True(SaveStore.Save(SaveStore.DefaultPath, save));
        }

        void Menu()
        {
            SceneManager.LoadScene("Menu");
            // Sixty frames let the scene load and lay out before any click.
            host.Run("frames 60");
        }

        static List<string> Screen() => Host.ScreenLines();
        static string Shown() => Play.Shown();
        void Click(string label) => Play.Click(host, label);
        void WaitFor(string line, int frames = 900) => Play.WaitFor(host, line, frames);
        void Tap(Vector2 screen)
        {
            host.Run($"mouse {Mathf.RoundToInt(screen.x)} {Mathf.RoundToInt(screen.y)}");
            // The frames between move, press and release keep each input change on its own frame;
            // the trailing five let the result show.
            foreach (var c in new[] { "frames 2", "press", "frames 1", "release", "frames 5" }) host.Run(c);
        }
        /// <summary>
        /// Taps go through the main camera, so they depend on where the camera is at the time.
        /// </summary>
        void TapWorld(float x, float y) => Tap(Camera.main.WorldToScreenPoint(new Vector3(x, y, 0f)));
        static Vector2 Centre(Component c)
        {
            // The cast throws unless the transform is a RectTransform; the rect's centre is turned
            // into world space.
            var rt = (RectTransform)c.transform;
            return rt.TransformPoint(rt.rect.center);
        }
        /// <summary>
        /// First throws if no tile with that node id exists.
        /// </summary>
        void TapTile(string id) => Tap(Centre(Object.FindObjectsByType<SkillTreeTile>(FindObjectsSortMode.None).First(t => t.Node.id == id)));
        SaveData Saved() => SaveStore.Load(SaveStore.DefaultPath);
        static LevelController Level() => Object.FindAnyObjectByType<LevelController>();

        [Fact]
        public void TheLevelMapPicksALevelRefusesALockedOneShowsChallengesAndPlays()
        {
            Returning();
            Menu();
            Click("Continue");
            Click("Level select");
            WaitFor("Level 1");                                   // it opens on the level whose challenges just opened
            Click("Next");
            Click("2");
            WaitFor("Level 2");
            Assert.Null(Host.FindButton("3"));                    // level 3 is locked: no button,
            Tap(Centre(GameObject.Find("Island_3").transform));   // and a click on its island picks nothing
            Assert.Contains("Level 2", Screen());
            Click("1");
            WaitFor("Level 1");
            // The save's record marks Level 1 as cleared.
            Assert.Contains("Cleared", Screen());
            Click("Challenges");
            WaitFor("Level 1 challenges");
            Click("Tough water");
            WaitFor("Water has twice the HP");
            Click("Play Tough water");
            WaitFor("[Start (Space)]");
            Assert.Contains("Tough water", Screen());             // the challenge rides into the level
            // The level's asset name confirms that the challenge started Level1.
            Assert.Equal("Level1", Level().Level.name);
        }

        [Fact]
        public void ALevelBuildsSellsSpecialisesStampsCastsPausesRestartsAndEnds()
        {
            Returning();
            Menu();
            Click("Continue");
            Click("Level select");
            Click("1");
            Click("Play");
            WaitFor("[Start (Space)]");

            host.Run("key Digit1");                               // an auto turret by hotkey, then aimed
            TapWorld(-10f, -5f);
            TapWorld(-6f, -5f);
            Assert.Contains("[1] (off)", Screen());               // the auto is at its cap
            Click("3");                                           // a fan from the build bar
            TapWorld(-18.5f, 0f);
            // x -18.5 lies past the map's edge, so the placement is refused with a message.
            Assert.Contains("OFF THE MAP", Screen());
            host.Run("frames 130");
            TapWorld(12f, 0f);
            // x 12 is on the base.
            Assert.Contains("CAN'T BUILD ON THE BASE", Screen());
            host.Run("frames 130");
            TapWorld(-10f, 6f);
            // Both sides are sorted, so the order of the active list does not matter.
            Assert.Equal(new[] { BuildableKind.Auto, BuildableKind.Fan }.OrderBy(k => k),
                BuildableSystem.Active.Select(b => b.Definition.kind).OrderBy(k => k));

            TapWorld(-10f, 6f);                                   // select the fan and sell it
            WaitFor("Fan");
            Click("Sell");
            host.Run("frames 10");
            // Only the auto remains after the sale.
            Assert.Single(BuildableSystem.Active);
            TapWorld(-10f, -5f);                                  // specialise the auto
            Click("CANNON");
            WaitFor("Auto Turret CANNON");

            host.Run("key Escape");
            host.Run("key Digit8");                               // reinforce: a stamp, and Z takes it back
            WaitFor("Reinforce: 2/2 stamps");
            TapWorld(-14f, -7.5f);
            WaitFor("Reinforce: 1/2 stamps");
            host.Run("key Z");
            WaitFor("Reinforce: 2/2 stamps");

            host.Run("key Space");                                // the wave: arm the fireball and cast it
            WaitFor("[Q]");
            host.Run("key Q");
            // Q arms the fireball, one tap casts it and disarms it, and its button then reads off.
            Assert.True(Level().Abilities.Armed);
            TapWorld(0f, 0f);
            Assert.False(Level().Abilities.Armed);
            Assert.Contains("[Q] (off)", Screen());

            host.Run("key Escape");
            WaitFor("Paused");
            Click("Guides");                                      // the guides seen so far, each opening its card
            Click("Reinforce");
            WaitFor("stamp takes it back.");
            host.Run("key Escape");
            Click("Back");
            Click("Resume");
            host.Run("frames 30");
            // Thirty frames after Resume the pause screen is gone.
            Assert.DoesNotContain("Paused", Screen());
            Click("2X");
            Assert.Equal(2f, Level().GameSpeed);

            host.Run("key Escape");                               // the pause menu's skill tree asks mid-wave
            Click("Skill tree");
            WaitFor("Leave the level?");
            Click("Keep playing");
            Click("Restart");                                     // so does a restart
            WaitFor("Restart the level?");
            Click("Restart");
            WaitFor("[Start (Space)]");
            // Returning saved 2 attempts, and the restart banked a third.
            Assert.Equal(3, Saved().Attempts("Level1"));          // the restarted attempt was banked

            host.Run("key Space");                                // no water comes, so the wave ends in a clean win
            // Up to 2000 frames are allowed for the wave to finish.
            WaitFor("Level cleared!", 2000);
            WaitFor("[Retry]");
            Assert.Contains("Perfect", Screen());
            Assert.Equal(1, Saved().perfectPoints);               // the end card's points are in the save
            Assert.True(Saved().IsPerfect("Level1"));
            Click("Skill tree (Space)");
            WaitFor("[Perfect points 1]");
        }

        [Fact]
        public void TheTutorialMarksItsSpotAndTakesTheFirstTurretOnlyThere()
        {
            Menu();
            Click("New game");
            // Each intro card is waited for and then dismissed with Next, in order.
            foreach (var step in new[] { "Water is coming. Keep it away from your base.", "The water pours in from the rift",
                                         "This is your base. Each drop that reaches it floods it a little." })
            {
                WaitFor(step);
                Click("Next");
            }
            WaitFor("Move the camera with");
            // Each arrow is held for 60 frames, moving the camera both ways before the build step
            // appears.
            foreach (var c in new[] { "hold RightArrow", "frames 60", "release RightArrow", "hold LeftArrow", "frames 60", "release LeftArrow" }) host.Run(c);
            WaitFor("on dry ground to place it.");
            host.Run("frames 60");
            // Guide.Square holds the marked spot; null would mean none was marked.
            Rect? spot = Object.FindAnyObjectByType<BuildController>().Guide.Square;
            Assert.True(spot.HasValue, "the tutorial marked no spot");
            host.Run("key Digit1");
            TapWorld(-10f, 6f);                                   // dry ground, off the mark
            WaitFor("Place it on the marked spot.");
            // The off-mark tap builds nothing.
            Assert.Empty(BuildableSystem.Active);
            // Tapping the mark's centre builds the single turret.
            TapWorld(spot.Value.center.x, spot.Value.center.y);
            Assert.Single(BuildableSystem.Active);
        }

        [Fact]
        public void TheSkillTreeBuysWithBankedPointsRefusesAndRespecs()
        {
            Menu();
            Click("New game");
            // Skips the intro and the tutorial, then starts the wave.
            Click("Skip");
            Click("Skip it");
            Click("Start (Space)");
            host.Run("frames 30");
            host.Run("key Escape");
            Click("Level select");                                // leaving mid-wave banks the attempt
            Click("Leave to the levels");
            WaitFor("Levels");
            Assert.Equal(5, Saved().basicPoints);                 // the first attempt's bonus
            Assert.Equal(1, Saved().Attempts("Level1"));
            Click("Skill tree");
            WaitFor("[Basic points 5]");

            TapTile("gen.fast_forward");
            WaitFor("FAST FORWARD: 1 basic point");
            Click("1");
            // Fast Forward costs 1 of the 5 points.
            WaitFor("[Basic points 4]");
            TapTile("gen.field_notes");                           // 5 points: one short
            WaitFor("Need 1 more basic point");
            // The card's 5 button does nothing while 4 points are held.
            Click("5");
            host.Run("frames 30");
            Assert.Contains("[Basic points 4]", Screen());
            Tap(new Vector2(1500f, 300f));                        // close the card on the empty chart
            host.Run("frames 30");
            TapTile("gen.field_notes.t2");                        // wants Field Notes maxed: not even offered
            host.Run("frames 30");
            Assert.DoesNotContain(Screen(), l => l.StartsWith("FIELD NOTES II"));
            // Neither the failed buy nor the tap on the unoffered tile spent points or added
            // ranks.
            Assert.Equal(4, Saved().basicPoints);
            Assert.Equal(0, Saved().NodeRanks("gen.field_notes"));

            Click("Respec");
            // The respec offers back the one point spent on Fast Forward.
            WaitFor("You get back 1");
            Click("Refund");
            WaitFor("[Basic points 5]");
            Assert.Equal(5, Saved().basicPoints);
            // Sorted so that the order of the saved nodes does not matter.
            Assert.Equal(new[] { "ability.fireball.unlock", "turret.auto.unlock" },
                Saved().nodes.Select(n => n.nodeId).OrderBy(n => n));   // the starting kit stays
        }
    }
}
