using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using WaterTD.Localization;
using WaterTD.Steam;

namespace WaterTD.Game
{
    /// <summary>The player's options, saved between sessions.
    /// Sound first: the three volume sliders,
    /// then the graphics choices.</summary>
    public static class GameSettings
    {
        public static string KeyPrefix = "watertd.";

        public static float Master = 1f;
        public static float Music = 0.8f;
        public static float Effects = 1f;

        /// <summary>0 exclusive fullscreen, 1 borderless, 2 windowed.</summary>
        public const int DefaultDisplayMode = 1;

        public static int DisplayMode = DefaultDisplayMode;
        public static bool VSync = true;

        /// <summary>The picked row's size and Hz.</summary>
        public static int ResolutionWidth, ResolutionHeight, ResolutionHz;

        /// <summary>The smallest size the menu offers.</summary>
        public const int MinWidth = 960;

        public const int MinHeight = 540;

        /// <summary>The frame-rate cap in Hz; 0 is Unlimited.</summary>
        public const int DefaultFrameCap = 0;

        public static int FrameCap = DefaultFrameCap;

        /// <summary>Mute the game while it sits in the background.</summary>
        public const bool DefaultMuteInBackground = true;

        public static bool MuteInBackground = DefaultMuteInBackground;

        /// <summary>Show the frame rate in the corner (Graphics).</summary>
        public const bool DefaultShowFps = false;

        public static bool ShowFps = DefaultShowFps;

        /// <summary>
        /// Edge scrolling: nudge the camera when the cursor nears a screen edge.
        /// Off by default, an opt-in preference.
        /// </summary>
        public const bool DefaultEdgeScroll = false;

        public static bool EdgeScroll = DefaultEdgeScroll;

        /// <summary>The camera and water-wash shake;
        ///  off makes the level settle still.
        ///  On by default.</summary>
        public const bool DefaultScreenShake = true;

        public static bool ScreenShake = DefaultScreenShake;

        /// <summary>The HUD size step, 0 to 8.
        ///  0 (the default) picks the size from the screen.</summary>
        public const int DefaultUiScale = 0;

        public static int UiScale = DefaultUiScale;

        /// <summary>
        /// Whether a map opens at the speed the player last chose;
        /// on, <see cref="Speed"/> carries across maps.
        /// </summary>
        public const bool DefaultRememberSpeed = false;

        public static bool RememberSpeed = DefaultRememberSpeed;

        /// <summary>The chosen speed multiplier, carried between maps
        ///  while <see cref="RememberSpeed"/> is on; see <see cref="StartSpeed"/>.</summary>
        public static float Speed = 1f;

        /// <summary>
        /// The start speed a fresh level uses, a pure decision for the test,
        /// 1 unless remember is on and the stored speed is a live multiplier:
        /// 0.5 holds, 2 only while FF is on.
        /// </summary>
        public static float StartSpeed(bool remember, float stored, bool fastForward)
        {
            if (!remember)
                return 1f;
            // Approximately allows for a stored float that is not exactly 0.5 or 2. A stored 0.5
            // holds whether or not fast-forward is on. A stored 2 with fast-forward off gives 1,
            // and any other value, such as 3 or 0, gives 1.
            if (Mathf.Approximately(stored, 0.5f))
                return 0.5f;
            if (Mathf.Approximately(stored, 2f))
                return fastForward ? 2f : 1f;
            return 1f;
        }

        /// <summary>The Speed setter's one body:
        ///  keep the value and put it on disk now.</summary>
        public static void NoteSpeed(float speed)
        {
            Speed = speed;
            // The speed is written and flushed straight away, so it survives even without a later
            // Save.
            PlayerPrefs.SetFloat(KeyPrefix + "speed", Speed);
            PlayerPrefs.Save();
        }

        /// <summary>The keyboard hints under the buttons in play, on by default.</summary>
        public const bool DefaultShowKeys = true;

        public static bool ShowKeys = DefaultShowKeys;

        /// <summary>The running totals, damage or swept, on by default.</summary>
        public const bool DefaultTotalsDamage = true;

        public static bool TotalsDamage = DefaultTotalsDamage;

        /// <summary>The Show keys setter's one body:
        ///  keep the value and put it on disk now, as <see cref="NoteSpeed"/> does the speed.</summary>
        public static void NoteShowKeys(bool show)
        {
            ShowKeys = show;
            // It is stored as 1 or 0, matching Load's check against 1.
            PlayerPrefs.SetInt(KeyPrefix + "showkeys", show ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>The Show totals setter's one body:
        ///  keep the value and put it on disk now,
        ///  as <see cref="NoteShowKeys"/> does the hints.</summary>
        public static void NoteTotalsDamage(bool damage)
        {
            TotalsDamage = damage;
            PlayerPrefs.SetInt(KeyPrefix + "totalsdamage", damage ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>The game's language.</summary>
        public static Language Language = Language.English;

        /// <summary>Set by <see cref="PickLanguage"/> when the player settles the language in the menu.</summary>
        private static bool languagePicked = false;

        /// <summary>Choosing a language in the menu:
        /// on screen now and kept
        /// (<see cref="Save"/> keeps a language once it is picked).</summary>
        public static void PickLanguage(Language language)
        {
            Language = language;
            // Setting the flag lets Save write the language from now on.
            languagePicked = true;
        }

        /// <summary>
        /// The starting language: a stored choice, else Steam's.
        /// One body, pure: the stored code, then the Steam name.
        /// </summary>
        public static Language ResolveLanguage(string stored, string steam)
        {
            // Null and empty both count as no stored choice and fall through to Steam's name.
            if (!string.IsNullOrEmpty(stored))
                return Loc.Parse(stored);
            return Loc.FromSteam(steam);
        }

        /// <summary>Reset to the factory defaults.</summary>
        public static void ResetToDefaults()
        {
            Master = 1f;
            Music = 0.8f;
            Effects = 1f;
            DisplayMode = DefaultDisplayMode;
            VSync = true;
            // Zero in all three means no size is stored, and MatchIndex then returns -1.
            ResolutionHz = ResolutionHeight = ResolutionWidth = 0;
            FrameCap = DefaultFrameCap;
            MuteInBackground = DefaultMuteInBackground;
            ShowFps = DefaultShowFps;
            EdgeScroll = DefaultEdgeScroll;
            ScreenShake = DefaultScreenShake;
            UiScale = DefaultUiScale;
            ShowKeys = DefaultShowKeys;
            TotalsDamage = DefaultTotalsDamage;
            RememberSpeed = DefaultRememberSpeed;
            Speed = 1f;
            HudSkin.ScaleChanged();
        }

        /// <summary>The resolutions to offer: one row per distinct
        /// width by height,
        /// the fastest-refreshing copy of each kept.
        /// A monitor that runs two rates otherwise lists the size twice.</summary>
        public static Resolution[] SizeList()
        {
            return SizesOf(Screen.resolutions);
        }

        /// <summary>
        /// The real sizes from a display device's raw list,
        /// pulled out of <see cref="SizeList"/> so the collapse is testable without a display.
        /// Any size at the menu's floor or bigger is offered;
        /// where nothing qualifies the collapsed sizes are the fallback.
        /// </summary>
        public static Resolution[] SizesOf(Resolution[] all)
        {
            List<Resolution> sizes = new List<Resolution>();
            if (all == null)
                return sizes.ToArray();
            foreach (Resolution r in all)
            {
                int found = -1;
                for (int i = 0; i < sizes.Count; i++)
                    if (sizes[i].width == r.width && sizes[i].height == r.height)
                    { found = i; break; }
                // A new size is appended. A repeat replaces the kept row only when it is strictly
                // faster, so equal rates keep the first copy seen. Rows stay in the order their
                // sizes first appear.
                if (found < 0)
                    sizes.Add(r);
                else if (Hz(r) > Hz(sizes[found]))
                    sizes[found] = r;
            }
            // The floor filters after the collapse, so each distinct size is tested once.
            List<Resolution> kept = sizes.FindAll(r =>
                r.width >= MinWidth && r.height >= MinHeight);
            // When no size reaches the 960x540 floor, the whole collapsed list is returned, so a
            // small display still gets rows rather than an empty menu.
            return (kept.Count > 0 ? kept : sizes).ToArray();
        }

        /// <summary>
        /// The largest size in the list, by pixel count, the display's native resolution,
        /// or -1 without a list;
        /// where the player's own size matches no row,
        /// a game first run included, the fallback prefers this widest row.
        /// </summary>
        public static int NativeIndex(Resolution[] res)
        {
            if (res == null)
                return -1;
            int widest = -1;
            long most = -1;
            for (int i = 0; i < res.Length; i++)
            {
                // The product is taken in long. The strict greater-than keeps the first of equally
                // large rows, and an empty array returns -1.
                long pixels = (long)res[i].width * res[i].height;
                if (pixels > most)
                { most = pixels; widest = i; }
            }
            return widest;
        }

        /// <summary>
        /// Which row the size dropdown shows: the one the player's size matches,
        /// else (all but windowed)
        /// the widest row, which the fullscreen modes cover.
        /// </summary>
        public static int ShownIndex(Resolution[] res)
        {
            int saved = MatchIndex(res);
            // In windowed mode an unmatched size stays -1, so ApplyDisplay sets only the mode. The
            // other modes fall back to the largest row.
            if (saved >= 0 || DisplayMode == 2)
                return saved;
            return NativeIndex(res);
        }

        /// <summary>
        /// The row before the shown one, wrapping,
        /// starting from the row nearest the window when nothing is shown:
        /// the left arrow of the size stepper.
        /// </summary>
        public static int NextIndex(Resolution[] res, int shown,
            int windowW, int windowH)
        {
            if (res == null || res.Length == 0)
                return -1;
            // With no valid shown row, the start is the row nearest the current window size, with
            // 0 passed as the target Hz.
            int at = shown >= 0 && shown < res.Length
                ? shown : ClosestIndex(res, windowW, windowH, 0);
            // Adding the length before the modulo keeps the result non-negative, since C# % keeps
            // the sign of a negative left side. At row 0 with 5 rows this gives 4, not -1.
            return (at - 1 + res.Length) % res.Length;
        }

        /// <summary>
        /// The stored size as an index into <see cref="SizeList"/>, the nearest size on misses,
        /// or -1 when nothing is chosen.
        /// </summary>
        public static int ResolutionIndex
        {
            get { return MatchIndex(SizeList()); }
            set { SetFromIndex(value); }
        }

        /// <summary>
        /// Store a row by index into <see cref="SizeList"/> as the game size and its Hz,
        /// out of a range clears the pick;
        /// the apply goes through <see cref="ApplyDisplay"/>.
        /// </summary>
        public static void SetFromIndex(int i)
        {
            Resolution[] res = SizeList();
            // Out of range includes -1. All three fields are cleared together so that MatchIndex
            // reads the pick as unset.
            if (res == null || i < 0 || i >= res.Length)
            { ResolutionWidth = ResolutionHeight = ResolutionHz = 0; return; }
            ResolutionWidth = res[i].width;
            ResolutionHeight = res[i].height;
            ResolutionHz = Hz(res[i]);
        }

        /// <summary>A row's monitor Hz, rounded, 0 when the ratio is not a number;
        /// <see cref="Resolution.refreshRate"/> is obsolete.</summary>
        public static int Hz(Resolution r)
        {
            double hz = r.refreshRateRatio.value;
            // Rounding to the nearest whole Hz turns 59.94 into 60. A ratio that is not a finite
            // number gives 0 instead of reaching the int cast.
            return double.IsNaN(hz) || double.IsInfinity(hz) ? 0 : (int)Math.Round(hz);
        }

        /// <summary>The row the player's size matches, or -1 when no size is stored.</summary>
        public static int MatchIndex(Resolution[] res)
        {
            // A width or height of 0 or below is the cleared state written by ResetToDefaults and
            // SetFromIndex, so no row is matched. Otherwise the nearest row comes back even when
            // none is exact.
            return ResolutionWidth <= 0 || ResolutionHeight <= 0
                ? -1
                : ClosestIndex(res, ResolutionWidth, ResolutionHeight, ResolutionHz);
        }

        /// <summary>
        /// The row nearest a size and Hz: the size distance weighs 10000 times the Hz distance,
        /// so the size decides and the Hz breaks ties.
        /// </summary>
        public static int ClosestIndex(Resolution[] res, int width, int height, int hz)
        {
            if (res == null || res.Length == 0)
                return -1;
            int best = -1;
            long least = long.MaxValue;
            for (int i = 0; i < res.Length; i++)
            {
                long dw = res[i].width - width;
                long dh = res[i].height - height;
                long dz = Hz(res[i]) - (long)hz;
                // The size term is scaled by 10000 so any size difference outweighs any Hz
                // difference. Aiming at 1920x1080 at 60 Hz, a 1920x1080 row at 144 Hz costs 84*84
                // = 7056, while a 1920x1200 row at 60 Hz costs 120*120*10000 = 144,000,000. The
                // squares and the sum are taken in long.
                long cost = (dw * dw + dh * dh) * 10000 + dz * dz;
                if (cost < least)
                { least = cost; best = i; }
            }
            return best;
        }

        /// <summary>Load the settings before the first scene loads and apply them.
        /// The editor keeps its own window; a player build writes the saved display.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyOnBoot()
        {
            Load();
            FpsOverlay.Follow();   // the overlay's own boot hook may have run first, before the settings were in
            if (!UnityEngine.Application.isEditor)
            {
                Apply();
            }
        }

        /// <summary>Read the saved options.</summary>
        public static void Load()
        {
            // Resetting first makes every read below fall back to its default when the key is
            // missing. It also clears anything left from an earlier Load.
            ResetToDefaults();
            Master = PlayerPrefs.GetFloat(KeyPrefix + "master", Master);
            Music = PlayerPrefs.GetFloat(KeyPrefix + "music", Music);
            Effects = PlayerPrefs.GetFloat(KeyPrefix + "effects", Effects);
            DisplayMode = PlayerPrefs.GetInt(KeyPrefix + "display", DisplayMode);
            ResolutionWidth = PlayerPrefs.GetInt(KeyPrefix + "res.w", 0);
            ResolutionHeight = PlayerPrefs.GetInt(KeyPrefix + "res.h", 0);
            ResolutionHz = PlayerPrefs.GetInt(KeyPrefix + "res.hz", 0);
            // A stored flag reads as on only when it is exactly 1. Any other stored number reads
            // as off, and the same holds for every flag below.
            VSync = PlayerPrefs.GetInt(KeyPrefix + "vsync", VSync ? 1 : 0) == 1;
            // the saved cap clamps through the one Sanitise seam (FramePacing).
            FrameCap = FramePacing.Sanitise(
                PlayerPrefs.GetInt(KeyPrefix + "framecap", FrameCap));
            MuteInBackground = PlayerPrefs.GetInt(
                KeyPrefix + "bgmute", MuteInBackground ? 1 : 0) == 1;
            ShowFps = PlayerPrefs.GetInt(
                KeyPrefix + "showfps", ShowFps ? 1 : 0) == 1;
            EdgeScroll = PlayerPrefs.GetInt(
                KeyPrefix + "edgescroll", EdgeScroll ? 1 : 0) == 1;
            ScreenShake = PlayerPrefs.GetInt(
                KeyPrefix + "screenshake", ScreenShake ? 1 : 0) == 1;
            // The clamp keeps an out-of-range stored value inside the 0 to 8 HUD steps.
            UiScale = Mathf.Clamp(PlayerPrefs.GetInt(KeyPrefix + "uiscale", UiScale), 0, 8);
            RememberSpeed = PlayerPrefs.GetInt(
                KeyPrefix + "rememberspeed", RememberSpeed ? 1 : 0) == 1;
            // The stored speed is read unchecked, and StartSpeed treats anything but 0.5 or 2 as
            // 1.
            Speed = PlayerPrefs.GetFloat(KeyPrefix + "speed", Speed);
            ShowKeys = PlayerPrefs.GetInt(
                KeyPrefix + "showkeys", ShowKeys ? 1 : 0) == 1;
            TotalsDamage = PlayerPrefs.GetInt(
                KeyPrefix + "totalsdamage", TotalsDamage ? 1 : 0) == 1;
            // The language: the stored choice, else Steam's;
            // a stored code is kept as it is.
            string code = PlayerPrefs.GetString(KeyPrefix + "language", "");
            // A stored code marks the language as picked, so later saves keep writing it. With no
            // code, Steam's language is asked for, and nothing is written until the player picks
            // one.
            languagePicked = code.Length > 0;
            Language = ResolveLanguage(code,
                languagePicked ? null : SteamService.GameLanguage());
            Loc.Set(Language);
            HudSkin.ScaleChanged();
            // an old game left the index the key; the size wins once it is written.
            MigrateResolutionIndex();
        }

        /// <summary>
        /// Carry an old game's resolution index into the size keys,
        /// once, and drop the key so this never runs again.
        /// </summary>
        private static void MigrateResolutionIndex()
        {
            if (!PlayerPrefs.HasKey(KeyPrefix + "resolution"))
                return;
            // A size that is already stored wins over the old index, and only an empty size takes
            // it. An index outside the list clears the size to 0.
            if (ResolutionWidth <= 0)
                SetFromIndex(PlayerPrefs.GetInt(KeyPrefix + "resolution", -1));
            PlayerPrefs.DeleteKey(KeyPrefix + "resolution");
            // This Save also flushes the deleted key along with the migrated size, so the next
            // Load finds no old key and returns at once.
            Save();
        }

        /// <summary>Save the options (the sliders write here at once).</summary>
        public static void Save()
        {
            PlayerPrefs.SetFloat(KeyPrefix + "master", Master);
            PlayerPrefs.SetFloat(KeyPrefix + "music", Music);
            PlayerPrefs.SetFloat(KeyPrefix + "effects", Effects);
            PlayerPrefs.SetInt(KeyPrefix + "display", DisplayMode);
            PlayerPrefs.SetInt(KeyPrefix + "res.w", ResolutionWidth);
            PlayerPrefs.SetInt(KeyPrefix + "res.h", ResolutionHeight);
            PlayerPrefs.SetInt(KeyPrefix + "res.hz", ResolutionHz);
            PlayerPrefs.SetInt(KeyPrefix + "vsync", VSync ? 1 : 0);
            PlayerPrefs.SetInt(KeyPrefix + "framecap", FrameCap);
            PlayerPrefs.SetInt(KeyPrefix + "bgmute", MuteInBackground ? 1 : 0);
            PlayerPrefs.SetInt(KeyPrefix + "showfps", ShowFps ? 1 : 0);
            PlayerPrefs.SetInt(KeyPrefix + "edgescroll", EdgeScroll ? 1 : 0);
            PlayerPrefs.SetInt(KeyPrefix + "screenshake", ScreenShake ? 1 : 0);
            PlayerPrefs.SetInt(KeyPrefix + "uiscale", UiScale);
            PlayerPrefs.SetInt(KeyPrefix + "rememberspeed", RememberSpeed ? 1 : 0);
            PlayerPrefs.SetFloat(KeyPrefix + "speed", Speed);
            PlayerPrefs.SetInt(KeyPrefix + "showkeys", ShowKeys ? 1 : 0);
            PlayerPrefs.SetInt(KeyPrefix + "totalsdamage", TotalsDamage ? 1 : 0);
            // The language is written once the player has chosen one;
            // until then a stored code would shadow a Steam change that Load does pick up.
            if (languagePicked)
                PlayerPrefs.SetString(KeyPrefix + "language", Loc.Code(Language));
            PlayerPrefs.Save();
        }

        /// <summary>Every key Save writes.</summary>
        public static readonly string[] Keys = new string[]
        {
            "master", "music", "effects", "display",
            "res.w", "res.h", "res.hz", "vsync", "framecap", "bgmute", "showfps",
            "uiscale", "rememberspeed", "speed", "showkeys", "totalsdamage", "language",
            "edgescroll", "screenshake",
        };

        /// <summary>
        /// The mode the selection implies.
        /// Apply reaches the platform through <see cref="ApplyDisplay"/>.
        /// </summary>
        public static FullScreenMode Mode
        {
            get
            {
                // Any value other than 1 or 2, including an out-of-range stored number, gives
                // exclusive fullscreen.
                switch (DisplayMode)
                {
                    case 1: return FullScreenMode.FullScreenWindow;
                    case 2: return FullScreenMode.Windowed;
                    default: return FullScreenMode.ExclusiveFullScreen;
                }
            }
        }

        /// <summary>Push every display setting to the platform:
        /// VSync first, then the size and mode.</summary>
        public static void Apply()
        {
            ApplyVSync();
            ApplyDisplay();
        }

        /// <summary>
        /// Push the frame-rate cap to the pacer that owns it, see <see cref="FramePacing"/>.
        /// </summary>
        public static void ApplyVSync()
        {
            FramePacing.Apply();
        }

        /// <summary>Present the size and mode on the platform:
        /// the shown row with its refresh rate when there is one,
        /// else the mode alone.
        /// </summary>
        public static void ApplyDisplay()
        {
            Resolution[] res = SizeList();
            int shown = ShownIndex(res);
            if (shown >= 0)
            {
                // the window already showing exactly this switches nothing.
                if (AlreadyShowing(res[shown]))
                {
                    return;
                }
                // Passing the row's ratio requests its refresh rate along with the size and mode.
                Screen.SetResolution(
                    res[shown].width, res[shown].height, Mode,
                    res[shown].refreshRateRatio);
            }
            else if (Screen.fullScreenMode != Mode)
            {
                Screen.fullScreenMode = Mode;
            }
        }

        /// <summary>True when the window already shows the saved mode and size.
        /// The windowed shapes match on the size alone;
        /// exclusive matches only when the showing Hz sits on the row's Hz.</summary>
        private static bool AlreadyShowing(Resolution r)
        {
            if (Screen.fullScreenMode != Mode || Screen.width != r.width
                || Screen.height != r.height)
                return false;
            // The 0.5 Hz window lets 59.94 and 60 count as the same rate.
            return Mode != FullScreenMode.ExclusiveFullScreen
                || Mathf.Abs((float)(Screen.currentResolution.refreshRateRatio.value
                    - r.refreshRateRatio.value)) < 0.5f;
        }

        /// <summary>
        /// The index of the current display in the layout: an exact match,
        /// else the first with the same name and size, -1 when none.
        /// </summary>
        public static int MonitorIndex(
            List<DisplayInfo> layout, DisplayInfo current)
        {
            if (layout == null)
                return -1;
            int at = layout.IndexOf(current);
            if (at >= 0)
                return at;
            // The fallback finds the display when the exact comparison fails but the name, width
            // and height still agree.
            for (int i = 0; i < layout.Count; i++)
            {
                DisplayInfo d = layout[i];
                if (d.name == current.name && d.width == current.width
                    && d.height == current.height)
                    return i;
            }
            return -1;
        }

        /// <summary>The next index after a current one, wrapping,
        /// 0 when the current one is out of range, -1 when there is no layout.</summary>
        public static int NextMonitor(int current, int count)
        {
            if (count <= 0)
                return -1;
            // A -1 from MonitorIndex, or any stale index, restarts at 0.
            return current >= 0 && current < count ? (current + 1) % count : 0;
        }

        /// <summary>
        /// The monitor row label, 1 based:
        /// the settings test pins the text it calls settings.monitor.of.
        /// </summary>
        public static string MonitorLabel(int index, int count)
        {
            // An index out of range shows "?" instead of a number.
            return index >= 0 && index < count
                ? Loc.F("settings.monitor.of", ("n", index + 1), ("count", count))
                : "?";
        }

        /// <summary>
        /// Where a save puts the window on its monitor: the windowed shape is centred in the work area,
        /// every other shape goes to the display's origin.
        /// </summary>
        public static Vector2Int MonitorPosition(FullScreenMode mode,
            RectInt workArea, int windowW, int windowH)
        {
            if (mode != FullScreenMode.Windowed)
                return Vector2Int.zero;
            // Centring uses integer halves of the spare room. Max(0, ...) pins a window larger
            // than the work area to the area's top-left corner. A 1920x1040 area at (0,0) with a
            // 1280x720 window gives (320, 160).
            return new Vector2Int(workArea.x + Mathf.Max(0, (workArea.width - windowW) / 2),
                workArea.y + Mathf.Max(0, (workArea.height - windowH) / 2));
        }

        /// <summary>
        /// Move the window to the picked monitor, then finish with <paramref name="done"/>,
        /// the editor gets the log line and nothing else.
        /// </summary>
        public static void MoveToMonitor(DisplayInfo display, Action done)
        {
            if (Application.isEditor)
            {
                Debug.Log("GameSettings: MONITOR would move the window to " + display.name
                    + " (players only).");
                done?.Invoke();
                return;
            }
            Vector2Int at = MonitorPosition(Mode, display.workArea,
                Screen.width, Screen.height);
            AsyncOperation move = Screen.MoveMainWindowTo(ref display, at);
            // With no operation to wait on, done runs at once, so the callback fires on every
            // path.
            if (move == null)
            {
                done?.Invoke();
                return;
            }
            // The display is reapplied once the move completes, so the size and mode are set on
            // the new monitor before done runs.
            move.completed += _ => { ApplyDisplay(); done?.Invoke(); };
        }
    }
}
