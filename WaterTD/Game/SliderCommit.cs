using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace WaterTD.Game
{
	/// Fires OnCommit once a changed slider is released, ends its drag or is disabled, so a
	/// drag persists its value once instead of on every step.
	public class SliderCommit : MonoBehaviour, IPointerUpHandler, IEndDragHandler
	{
		public UnityAction OnCommit;
		private bool dirty;

		public void MarkDirty() => dirty = true;

		public void OnPointerUp(PointerEventData eventData) => Commit();
		public void OnEndDrag(PointerEventData eventData) => Commit();
		private void OnDisable() => Commit();

		public void Commit()
		{
			// Pointer-up and end-drag can both arrive for one release, so only the first one
			// commits.
			if (!dirty)
				return;
			// Cleared before invoking, so a commit from inside the handler does nothing.
			dirty = false;
			OnCommit?.Invoke();
		}
	}
}
