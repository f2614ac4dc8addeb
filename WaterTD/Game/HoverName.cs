using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WaterTD.Game
{
    /// <summary>The little plate that names what is under the cursor.
    /// Lives on the button or toggle itself;
    /// the control announces itself on enter and exit.</summary>
    public class HoverName : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Func<string> Text;

        /// <summary>On, the line reads beside the control; off, it is the footer's line.</summary>
        public bool Beside;

        /// <summary>
        /// The one control under the cursor; entering another control replaces it.
        /// </summary>
        public static HoverName Current { get; private set; }

        public static string CurrentText
        {
            get
            {
                // A destroyed component compares equal to null here, so the plate never reads from
                // a control that has gone. An empty string counts as no text.
                if (!(Current == null) && Current.Text != null)
                {
                    string text = Current.Text();
                    if (!string.IsNullOrEmpty(text))
                        return text;
                }
                return null;
            }
        }

        public void OnPointerEnter(PointerEventData e) { Current = this; }

        public void OnPointerExit(PointerEventData e)
        {
            // Clears only while still current, so a late exit from the previous control cannot
            // wipe the one just entered.
            if (Current == this) Current = null;
        }

        private void OnDisable()
        {
            // A control hidden under the cursor never gets its exit, so disabling clears it here
            // for the same reason.
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Reuses a HoverName already on the object, replacing its text and placement.
        /// </summary>
        public static HoverName Add(GameObject go, Func<string> text, bool beside = false)
        {
            if (go == null)
                return null;
            HoverName hover = go.GetComponent<HoverName>();
            if (hover == null)
                hover = go.AddComponent<HoverName>();
            hover.Text = text;
            hover.Beside = beside;
            return hover;
        }

        /// <summary>
        /// For any current control at most one of LineText and TagText is non-null.
        /// </summary>
        public static string LineText =>
            (Current != null && Current.Beside) ? null : CurrentText;

        public static string TagText =>
            (Current != null && Current.Beside) ? CurrentText : null;
    }
}
