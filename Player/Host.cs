// The start: plays the part of Unity's player. It runs the game's boot hooks in Unity's order,
// holds the scene list, runs frames and turns typed commands into the player's input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace WaterTD.Player
{
    /// <summary>
    /// The boot state is static and shared by every Host. Each instance owns only the writer that
    /// its command feedback goes to. Main calls Boot once before creating a Host and feeding it
    /// commands.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// The game's assembly, reached through one of its own types. It is passed to
        /// Engine.RunInitializers for each load phase.
        /// </summary>
        static readonly Assembly Game = typeof(WaterTD.Localization.Loc).Assembly;
        /// <summary>
        /// Set by the first Boot so that later calls return at once, and neither the hooks nor the
        /// first scene load run twice.
        /// </summary>
        static bool booted;
        readonly TextWriter output;

        public Host(TextWriter output) { this.output = output; }

        public static void Boot()
        {
            if (booted) return;
            booted = true;
            Scenes.Register();
            // Four load phases run here, before any scene exists. AfterSceneLoad has to wait until
            // the first scene is in place.
            foreach (var when in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                         RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                Engine.RunInitializers(Game, when);
            // LoadScene(0) only records index 0 as pending in SceneManager and builds nothing; the
            // next call is the one meant to load it, ahead of the AfterSceneLoad hooks. If
            // Scenes.Register added no scene, LoadSceneAsync throws ArgumentException here.
            SceneManager.LoadScene(0);
            Engine.LoadPendingScene();
            Engine.RunInitializers(Game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        public void Frames(int n)
        {
            // Stops early once a quit is requested, so no frame runs after quitting. An n of zero
            // or less runs no frame at all.
            for (int i = 0; i < n && !Engine.QuitRequested; i++) Engine.Frame();
        }

        // One typed command; false once the player has quit.
        public bool Run(string line)
        {
            // Splits into at most two parts: the command word and the whole rest as one argument,
            // so "click Start Game" gives arg "Start Game". The rest is trimmed again below
            // because it may keep leading spaces.
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return !Engine.QuitRequested;
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                // With no number, or one that does not parse, one frame runs: "frames" and "frames
                // x" both give 1.
                case "frames": Frames(int.TryParse(arg, out int n) ? n : 1); break;
                case "click": Click(arg); break;
                // The key is held down across exactly one frame and let go after it, so a single
                // tap is seen. An unknown key name does nothing beyond the message from KeyOf.
                case "key": if (KeyOf(arg) is Key k) { Keyboard.current.StandInSet(k, true); Frames(1); Keyboard.current.StandInSet(k, false); } break;
                case "hold": if (KeyOf(arg) is Key h) Keyboard.current.StandInSet(h, true); break;
                case "release":
                    // With no argument, release lets go of the left mouse button that press held
                    // down; press itself never lets go.
                    if (arg == "") Mouse.current.StandInButton(0, false);
                    else if (KeyOf(arg) is Key r) Keyboard.current.StandInSet(r, false);
                    break;
                case "mouse":
                    var xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Both numbers must parse, with the current culture, or the pointer stays
                    // where it is and a usage line is printed.
                    if (xy.Length == 2 && float.TryParse(xy[0], out float x) && float.TryParse(xy[1], out float y))
                        Mouse.current.StandInMove(new Vector2(x, y));
                    else output.WriteLine("mouse: give X Y in screen pixels");
                    break;
                case "press": Mouse.current.StandInButton(0, true); break;
                case "right": Mouse.current.StandInButton(1, true); Frames(1); Mouse.current.StandInButton(1, false); break;
                case "screen": foreach (var s in ScreenLines()) output.WriteLine(s); break;
                case "quit": Quit(); break;
                default: output.WriteLine($"unknown command '{parts[0]}' (frames N, click TEXT, key K, hold K, release [K], mouse X Y, press, right, screen, quit)"); break;
            }
            // Returns false once a quit has been requested, which makes Main stop reading.
            return !Engine.QuitRequested;
        }

        Key? KeyOf(string name)
        {
            // The match is case-insensitive, so "space" and "Space" name the same key. A null
            // result tells the caller to skip the command.
            if (Enum.TryParse(name, true, out Key k)) return k;
            output.WriteLine($"no key named '{name}'");
            return null;
        }

        public void Quit()
        {
            Application.Quit();
            // Waits up to 600 frames for the engine to report the quit, so work done on quitting
            // gets frames to run. If the quit is never reported, Quit returns anyway.
            for (int i = 0; i < 600 && !Engine.QuitRequested; i++) Engine.Frame();
        }

        static IEnumerable<GameObject> Roots() =>
            Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null);

        /// <summary>
        /// The first Text on c or under it, trimmed. Gives null when there is none or when its text
        /// is null.
        /// </summary>
        static string Label(Component c) => c.GetComponentInChildren<Text>()?.text?.Trim();

        /// <summary>
        /// Matches the trimmed label exactly and case-sensitively, taking the first match in root
        /// order. A button that is inactive, disabled or not interactable counts as absent, so
        /// clicking it reports no button.
        /// </summary>
        public static Button FindButton(string label) =>
            Roots().SelectMany(r => r.GetComponentsInChildren<Button>())
                   .FirstOrDefault(b => b.isActiveAndEnabled && b.IsInteractable() && Label(b) == label);

        void Click(string label)
        {
            var b = FindButton(label);
            if (b == null) { output.WriteLine($"no button '{label}' on screen"); return; }
            // onClick is invoked directly, without pointer events, and then one frame runs so its
            // effects show before the next command.
            b.onClick.Invoke();
            Frames(1);
        }

        // The active, visible texts of the UI in hierarchy order, buttons as [label].
        public static List<string> ScreenLines()
        {
            var lines = new List<string>();
            foreach (var root in Roots()) Walk(root.transform, lines);
            return lines;
        }
        static void Walk(Transform t, List<string> lines)
        {
            // An inactive object hides its whole subtree.
            if (!t.gameObject.activeInHierarchy) return;
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0f) return;             // faded out: nothing shows
            var button = t.GetComponent<Button>();
            // A live button becomes one line and its children are not walked, so its label text is
            // not listed a second time.
            if (button != null && button.isActiveAndEnabled)
            {
                var label = Label(button);
                lines.Add(button.IsInteractable() ? $"[{label}]" : $"[{label}] (off)");
                return;
            }
            var text = t.GetComponent<Text>();
            // A text that is empty or only whitespace gives no line.
            if (text != null && text.isActiveAndEnabled && !string.IsNullOrWhiteSpace(text.text)) lines.Add(text.text.Trim());
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), lines);
        }
    }

    public static class Program
    {
        public static int Main()
        {
            Host.Boot();
            var host = new Host(Console.Out);
            string line;
            // Commands are read until a quit, which returns exit code 0, or until input ends.
            while ((line = Console.ReadLine()) != null)
                if (!host.Run(line)) return 0;
            // At end of input the player is quit as if "quit" had been typed, so the quitting work
            // still runs.
            host.Quit();
            return 0;
        }
    }
}
