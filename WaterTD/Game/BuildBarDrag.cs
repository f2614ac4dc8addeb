using UnityEngine;
using UnityEngine.EventSystems;
using WaterTD.Buildables;

namespace WaterTD.Game
{
    /// <summary>
    /// One build-bar slot's left-drag: pulled past the drag threshold, the slot hands its turret to the
    /// controller's bar drag, which follows the mouse and places it where the button is let go.
    /// </summary>
    public class BuildBarDrag : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler
    {
        public BuildController Controller;
        public BuildableDefinition Definition;

        /// <summary>The last press became a drag, so its click must not pick the slot again.</summary>
        public bool Dragged { get; private set; }

        /// <summary>The left button is held on this slot.</summary>
        public bool Pressed { get; private set; }

        public void OnPointerDown(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            Pressed = true;
            // Reset on every left press, so an earlier drag does not swallow this press's click.
            Dragged = false;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || Controller == null) return;
            // Set only when the controller takes the drag. On a refusal the click still picks the
            // slot.
            Dragged = Controller.BeginDragFrom(Definition);
        }

        // The controller follows the mouse itself; this only has to be a drag target.
        public void OnDrag(PointerEventData e) { }

        public void OnPointerUp(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) Pressed = false;
        }

        void OnDisable()
        {
            // A slot disabled mid-press never gets its pointer-up, so the held state is cleared
            // here.
            Pressed = false;
        }
    }
}
