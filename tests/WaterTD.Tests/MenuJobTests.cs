using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using WaterTD.Game;
using WaterTD.Player;
using Xunit;

namespace WaterTD.Tests
{
    // The title menu's jobs, played through the player's own scenes as the player joins them.
    [Collection("engine")]
    public class MenuJobTests
    {
        readonly Host host = new Host(new StringWriter());
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder for prefs and
        /// saves.
        /// </summary>
        readonly string dir = TempDir.Make();

        public MenuJobTests()
        {
            Host.Boot();
            Restart();
        }

        // A fresh start on the same folder: the prefs are read again from disk, the settings' and the
        // FPS counter's boot hooks run (the counter's first: nothing orders them) and the menu loads.
        void Restart()
        {
            Engine.SetPaths(dir);
            // Clears the settings held in memory, so that only what the folder's prefs file holds
            // comes back.
            GameSettings.ResetToDefaults();
            FpsOverlay.Follow();
            // The hooks are non-public statics, so they are called through reflection in a fixed
            // order.
            foreach (var (type, hook) in new[] { (typeof(FpsOverlay), "Boot"), (typeof(GameSettings), "ApplyOnBoot") })
                type.GetMethod(hook, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            SceneManager.LoadScene("Menu");
            host.Run("frames 60");
        }

        static List<string> Screen() => Host.ScreenLines();
        // The label of the live button that starts with the given text, once it shows.
        string Label(string start)
        {
            string Live() => Screen().FirstOrDefault(l => l.StartsWith("[" + start) && l.EndsWith("]"));
            // Waits up to 900 frames for the button to show up.
            for (int i = 0; i < 900 && Live() == null; i++) host.Run("frames 1");
            Assert.True(Live() != null, $"no button '{start}…' in: {string.Join(" | ", Screen())}");
            // Gives back the full label, counts included, so Click can match it exactly.
            return Live().Trim('[', ']');
        }
        string Prefs() => File.ReadAllText(Path.Combine(dir, "PlayerPrefs.json"));

        void Click(string label) => Play.Click(host, label);
        void WaitFor(string line) => Play.WaitFor(host, line);

        // New game's level: skip the tutorial, start the wave, then leave to the level map and the menu;
        // leaving mid-wave banks the attempt to the active slot.
        void PlayAndLeave()
        {
            Click("Skip");
            Click("Skip it");
            // Opens the pause menu in the middle of the wave.
            Click("Start (Space)");
            host.Run("frames 30");
            host.Run("key Escape");
            Click("Level select");
            Click("Leave to the levels");
            Click("Menu");
            // Continue only shows once a slot has something saved.
            WaitFor("[Continue]");
        }

        // Drags a settings slider to a share of its track with the mouse.
        void Drag(string label, float share)
        {
            host.Run("frames 30");                           // the page settles in before it takes the mouse
            var slider = UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None)
                .First(s => s.isActiveAndEnabled && s.transform.parent.GetComponentInChildren<Text>().text == label);
            var corners = new Vector3[4];
            ((RectTransform)slider.handleRect.parent).GetWorldCorners(corners);
            // GetWorldCorners puts the bottom-left corner at 0 and the top-right at 2; the share
            // runs left to right at mid-height.
            float x = Mathf.Lerp(corners[0].x, corners[2].x, share), y = (corners[0].y + corners[2].y) / 2f;
            host.Run($"mouse {x} {y}");
            host.Run("press");
            host.Run("frames 2");
            host.Run("release");
            host.Run("frames 2");
        }

        [Fact]
        public void TheTitleMenuPagesSettingsKeybindsAndSlotsWork()
        {
            WaitFor("[New game]");
            Assert.Contains("[Load game] (off)", Screen()); // nothing saved yet: Load is refused
            Assert.True(UnityEngine.Object.FindAnyObjectByType<WaterTD.Fluid.FluidSim>().VolumeKeyCount > 0);   // the title water's fixed step feeds its sim

            Click("Settings");
            Drag("Master volume", 0.25f);
            Assert.Contains("25%", Screen());
            Click("Display: Borderless");
            Assert.Contains("[Display: Windowed]", Screen());
            Click("Keybinds");
            Click("Change");                                 // the first, Camera up
            host.Run("key Digit1");                          // a build slot: refused, still listening
            Assert.Contains("Press a key", Screen());
            host.Run("key U");
            // A binding's key shows on the line just above its action name.
            Assert.Equal("U", Screen()[Screen().IndexOf("Camera up") - 1]);
            Assert.Contains("\"watertd.key.cameraup\":\"U\"", Prefs());
            Click("Change");
            host.Run("key Comma");
            Click("Change");
            Click("Cancel");                                 // a cancelled listen names the key as the keyboard does
            Assert.Equal(",", Screen()[Screen().IndexOf("Camera up") - 1]);
            Click("Reset all");
            // Reset all needs a frame or two before the labels update.
            host.Run("frames 2");
            Assert.Equal("Up", Screen()[Screen().IndexOf("Camera up") - 1]);
            Click("Back");
            Click("Language: English");
            Click("French");                                 // the menu reloads on the settings page, in French
            WaitFor("[Langue: Français]");
            Assert.Contains("[Retour]", Screen());
            Click("Langue: Français");
            Click("Anglais");
            WaitFor("[Language: English]");
            Click("Back");

            Click("Credits");
            Assert.Contains("The WaterTD team", Screen());
            Click("Back");
            foreach (int reports in new[] { 1, 2 })             // each report its own file, naming the build
            {
                Click("Report a bug");
                Click("Write report");
                Assert.Equal(reports, Directory.GetFiles(dir, "bug-report-*.txt").Length);
                Click("Back");
            }
            // The first report's file must name this build.
            Assert.Contains("version: " + BuildInfo.Display, File.ReadAllText(Directory.GetFiles(dir, "bug-report-*.txt")[0]));
            Click("Quit");
            Assert.Contains("Quit the game?", Screen());
            Click("Back");

            // Slot 1 from New game, then slot 2 beside it; an overwrite asked and declined.
            Click("New game");
            PlayAndLeave();
            Click("New game");
            Click(Label("Slot 1: 0/3 levels, 5 points"));
            Assert.Contains("Overwrite slot 1?", Screen());
            Click("Back");
            Click("Slot 2: empty");
            PlayAndLeave();
            Click("Load game");
            // The '>' marks the active slot, which is the one just played.
            Label("> Slot 2: 0/3 levels, 5 points");
            // Delete slot 1 (the first Delete), through its confirm: the menu reloads on the slots.
            Click("Delete");
            Assert.Contains("Delete slot 1?", Screen());
            Click("Delete");
            WaitFor("[Slot 1: empty] (off)");
            // save.json holds slot 1 and save-2.json holds slot 2.
            Assert.Contains("\"levels\": []", File.ReadAllText(Path.Combine(dir, "save.json")));
            // Overwrite slot 2 from New game, through its confirm: a fresh game in it.
            Click("Back");
            Click("New game");
            Click(Label("Slot 2: 0/3 levels, 5 points"));
            Click("Overwrite");
            Click("Skip");
            Assert.Contains("\"basicPoints\": 0", File.ReadAllText(Path.Combine(dir, "save-2.json")));
        }

        [Fact]
        public void TheProgressTheSlotAndTheSettingsOutliveARestart()
        {
            Click("New game");
            PlayAndLeave();
            Click("New game");
            Click("Slot 2: empty");
            PlayAndLeave();
            Click("Settings");
            Drag("Effects", 0.5f);
            Click("Display: Borderless");
            Click("Show FPS: Off");
            // The active slot must already be in the prefs file before the restart reads it back.
            Assert.Contains("\"watertd.slot\":2", Prefs());

            Restart();
            // The FPS boot hook reads the saved setting, so the counter shows straight after the
            // restart.
            Assert.Contains(Screen(), l => l.EndsWith(" FPS"));
            WaitFor("[Continue]");
            Click("Load game");
            Label("> Slot 2: 0/3 levels, 5 points");
            Label("Slot 1: 0/3 levels, 5 points");
            Click("Back");
            Click("Settings");
            WaitFor("[Display: Windowed]");
            // A slider's value shows on the line after its label.
            Assert.Equal("50%", Screen()[Screen().IndexOf("Effects") + 1]);
        }

        [Fact]
        public void TheFirstSkillBoughtReachesTheSteamLog()
        {
            // Clears the achievement so this run's unlock gets logged again.
            Steamworks.SteamUserStats.ClearAchievement("FIRST_SKILL");
            Click("New game");
            PlayAndLeave();
            Click("Continue");                               // the skill tree, 5 points banked
            host.Run("frames 60");
            var node = UnityEngine.Object.FindObjectsByType<WaterTD.Meta.SkillTreeTile>(FindObjectsSortMode.None)
                .First(t => t.Node.id == "auto.count");      // More Autos, on screen beside the Auto hub: 1 point
            var corners = new Vector3[4];
            ((RectTransform)node.transform).GetWorldCorners(corners);
            var log = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(log);
            try
            {
                host.Run($"mouse {(corners[0].x + corners[2].x) / 2f} {(corners[0].y + corners[2].y) / 2f}");
                host.Run("press");
                host.Run("frames 1");
                host.Run("release");
                host.Run("frames 2");
                Click("1");                                  // the card's buy tab shows the price
                host.Run("frames 2");
            }
            finally { Console.SetOut(stdout); }
            Assert.Contains("[Steam stand-in] achievement unlocked: FIRST_SKILL", log.ToString());
            // A New game with both slots empty goes to slot 1, save.json.
            Assert.Contains("auto.count", File.ReadAllText(Path.Combine(dir, "save.json")));
        }
    }
}
