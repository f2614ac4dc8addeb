using UnityEngine;

namespace WaterTD.Meta;

/// <summary>
/// Keeps the rift sea following the skill tree screen after every frame's updates.
/// </summary>
[DefaultExecutionOrder(-9000)]
internal sealed class SkillTreeRiftSea : MonoBehaviour
{
    public SkillTreeScreen Screen;

    void LateUpdate()
    {
        // Does nothing until Screen is assigned; the sea then stays put.
        if (Screen != null) Screen.RiftSeaFollow();
    }
}
