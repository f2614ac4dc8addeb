using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using WaterTD.Fluid;
using WaterTD.Game;

namespace WaterTD.Meta
{
    /// <summary>
    /// Page navigation for a menu: registered pages are shown one at a time with a short fade-in, a back
    /// stack remembers where we came from, and Escape goes back (or home on selected pages).
    /// </summary>
    public class MenuRouter : MonoBehaviour
    {
        public const float FadeSeconds = 0.15f; // the 150ms page fade-in

        readonly Dictionary<string, GameObject> pages = new Dictionary<string, GameObject>();
        readonly Stack<string> back = new Stack<string>();
        readonly HashSet<string> escapeHome = new HashSet<string>(); // pages Escape jumps home instead of back
        string home;

        public string Current { get; private set; }

        /// <summary>True when the current page was reached through Back.</summary>
        public bool CameFromBack { get; private set; }

        /// <summary>Returns true when something else has already handled Escape.</summary>
        public Func<bool> EscapeHandled;

        /// <summary>Raised after a page is shown.</summary>
        public event Action<string> Shown;

        public void Register(string name, GameObject page) { pages[name] = page; page.SetActive(false); }

        /// <summary>Go to a page, remembering where we came from so Back can return.</summary>
        public void Show(string name)
        {
            // An unregistered name is ignored and leaves the back stack unchanged.
            if (!pages.TryGetValue(name, out var page)) return;
            if (Current != null && Current != name)
            {
                HudSkin.Leave(pages[Current], null); // the page being left fades out and hides
                if (back.Count > 0 && back.Peek() == name) back.Pop();   // returning to the previous page pops instead of pushing
                else back.Push(Current);
            }
            CameFromBack = false;
            Present(name);
        }

        public void Back()
        {
            // With no history, Back and Escape do nothing.
            if (back.Count == 0) return;
            var previous = back.Pop();
            // The stack only gains entries while Current is set, so Current is never null here.
            HudSkin.Leave(pages[Current], null);
            CameFromBack = true;
            Present(previous);
        }

        /// <summary>The page Back returns to.</summary>
        public string BackTarget => back.Count > 0 ? back.Peek() : null;

        /// <summary>A menu's home page — going there clears the trail, so Escape can't walk back onto a menu left behind.</summary>
        public void Home(string name)
        {
            if (!pages.ContainsKey(name)) return;
            back.Clear();
            // The trail is cleared even when already home.
            if (Current == name) return;
            if (Current != null) HudSkin.Leave(pages[Current], null);
            CameFromBack = false;
            Present(name);
        }

        /// <summary>Escape jumps home instead of back on these pages, from anywhere in the tree.</summary>
        public void EscapeGoesHome(string homePage, params string[] pagesThatGoHome)
        {
            home = homePage;
            // Pages accumulate across calls, while the home page is replaced by the latest call.
            foreach (var p in pagesThatGoHome) escapeHome.Add(p);
        }

        public void Escape()
        {
            // The hook gets first refusal; a true result stops both Home and Back.
            if (EscapeHandled != null && EscapeHandled()) return;
            if (home != null && Current != null && escapeHome.Contains(Current)) Home(home);
            else Back();
        }

        /// <summary>Show the new page and start its fade-in, the group at alpha 0 first.</summary>
        void Present(string name)
        {
            Current = name;
            var page = pages[name];
            page.SetActive(true);
            fading = HudSkin.FadeGroup(page);
            HudSkin.CancelLeave(page);              // a page shown again must not keep a pending leave
            HudSkin.Hide(page);                     // alpha 0, its live policy recorded first
            // A page shown mid-fade drops the old group's fade and restarts from zero.
            fadeT = 0f;
            Shown?.Invoke(name);
        }

        CanvasGroup fading;
        float fadeT;

        void Update()
        {
            // Escape is ignored while a text field is typing, and also during a scene wipe.
            var k = InputGate.Typing ? null : Keyboard.current;
            if (k != null && k.escapeKey.wasPressedThisFrame && !SceneWipe.Active)
                Escape();
            if (fading == null) return;
            // Unscaled time keeps the fade running while the game is paused with timeScale 0.
            fadeT += Time.unscaledDeltaTime;
            var a = Mathf.Clamp01(fadeT / FadeSeconds);
            HudSkin.FadeTo(fading, a);
            // Near the end of the fade the page is made live.
            if (a >= .85f) HudSkin.MakeLive(fading);
            if (fadeT >= FadeSeconds) fading = null; // the fade is done
        }
    }
}
