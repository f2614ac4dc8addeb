/*
 * Shows a one-off tip card on the title screen, anchored at the bottom right. It appears at most
 * once per launch and on at most Launches launches, with the count kept in PlayerPrefs. The card
 * fades in after the scene wipe clears, holds for Hold seconds, then fades out and destroys
 * itself. A click ends it early and stops it for good.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using WaterTD.Game;
using static WaterTD.Game.HudSkin;
using Loc = WaterTD.Localization.Loc;

namespace WaterTD.Meta
{
    // Publishing is time-bounded: after the third launch this player never
    // sees the line again, whatever they did with it.
    public static class UpdateToast
    {
        /// <summary>
        /// Stores how many launches have shown the card.
        /// </summary>
        public const string PrefKey = "watertd.toast.reinforce_hover";

        public const int    Launches = 3;
        public const float  Hold     = 12f;
        public const float  Width    = 260f;

        /// <summary>
        /// The vertical offset of the card's resting position from the bottom edge. The card slides
        /// up into this spot.
        /// </summary>
        const float Rest = 40f;

        static bool shownThisLaunch;

        /// <summary>
        /// Resetting at SubsystemRegistration keeps the per-launch flag correct when play mode is
        /// entered without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetLaunch() => shownThisLaunch = false;

        public static void Offer(Transform title, bool anyProgress)
        {
            if (shownThisLaunch || !anyProgress || Demo.On) return;
            int seen = PlayerPrefs.GetInt(PrefKey, 0);
            if (seen >= Launches) return;

            // The count is raised and saved before the card is built. A launch therefore counts
            // even if the card is destroyed before it ever becomes visible. For example, a stored
            // count of 2 becomes 3, and later launches return early at the check above.
            shownThisLaunch = true;
            PlayerPrefs.SetInt(PrefKey, seen + 1);
            PlayerPrefs.Save();

            var card = Panel(title, "UpdateToast");
            var rt   = Anchor(card, new Vector2(1f, 0f), new Vector2(-6f, Rest));
            rt.sizeDelta = new Vector2(Width, rt.sizeDelta.y);
            card.AddComponent<ContentSizeFitter>()
                .verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var head = Label(card.transform, Loc.T("menu.update.title"), 16);
            head.color = Gold; head.raycastTarget = false;

            var body = Label(card.transform, "", 16);
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            body.raycastTarget = false;
            TutorialMarker.SetWrapped(body,
                Loc.F("menu.update.reinforce", ("key", KeyNames.Z)), 0, 246, false);

            var cg = FadeGroup(card);
            // The card starts fully transparent until the fade-in runs.
            FadeTo(cg, 0f);

            // The leaving flag stops a click followed by the hold timer from running the fade-out
            // twice. The card == null checks use Unity's equality, which is also true after the
            // object has been destroyed, for instance by a scene change.
            bool leaving = false;
            void Leave()
            {
                if (leaving || card == null) return;
                leaving = true;
                Tween.Run(0.3f, k =>
                {
                    if (cg != null) FadeTo(cg, 1f - k);
                }, null, 0f, () =>
                {
                    if (card != null) UnityEngine.Object.Destroy(card);
                });
            }

            var trig = card.AddComponent<EventTrigger>();
            var click = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            click.callback.AddListener(_ =>
            {
                // Writing Launches makes every later launch fail the seen >= Launches check.
                PlayerPrefs.SetInt(PrefKey, Launches);
                PlayerPrefs.Save();
                Leave();
            });
            trig.triggers.Add(click);

            SceneWipe.WhenClear(() =>
            {
                if (card == null) return;
                Tween.Run(0.25f, k =>
                {
                    if (card == null) return;
                    FadeTo(cg, k);
                    // The card slides up 8 pixels as k goes from 0 to 1, from 32 to Rest, which is
                    // 40.
                    rt.anchoredPosition = new Vector2(-6f, Rest - 8f * (1f - k));
                }, null, 0.6f, () =>
                {
                    if (card == null) return;
                    FadeTo(cg, 1f);
                    // An empty tween is used only for its completion callback. If the card was
                    // already clicked, Leave returns at once because leaving is set.
                    Tween.Run(0.01f, _ => { }, null, Hold, Leave);
                });
            });
        }
    }
}
