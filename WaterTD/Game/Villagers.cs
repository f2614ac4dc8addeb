using System.Collections.Generic;
using UnityEngine;

namespace WaterTD.Game
{
    // What a villager is doing. Wander is where everyone starts.
    public enum VillagerState
    {
        Wander,
        Visit,
        Inside,
        Chat,
        Nervous,
        Panic,
        Relief,
    }

    // The drawn animation: the art's own order (VillageArt.Anims, then its swims).
    public enum VillagerPose
    {
        Idle,
        Walk,
        Run,
        Chat,
        Lost,
        Float,
        FloatPanic,
    }

    // What a villager wants to say; VillageLines turns it into a bubble.
    public enum Mood
    {
        Chat,
        Nervous,
        Panic,
        Flooded,
        Relief,
    }

    // One frame's world as a villager reads it.
    public struct VillageInputs
    {
        public float Dt;
        public float Now;
        public float Front;
        public float Fringe;
        public LevelPhase Phase;
        public WaterReading Water;
        public bool HitNear;
        public Vector2 HitAt;
    }

    // The ground as the brain asks about it. Depth is the base depth the
    // stain front is measured against: at or under the front is wet.
    public interface IVillageMap
    {
        float Depth(Vector2 p);
        bool Walkable(Vector2 p);
        bool Route(Vector2 from, Vector2 to, List<Vector2> route);
        /// <summary>
        /// The front passed here is the level Depth is compared with, so a dry point is one whose
        /// Depth lies above it.
        /// </summary>
        Vector2 NearestDry(System.Random rng, Vector2 from, float front);
        Vector2 RandomDry(System.Random rng, Vector2 around, float radius, float front);
        Vector2 FleeFrom(System.Random rng, Vector2 from, Vector2 away, float front);
        bool TryDoor(System.Random rng, float front, out Vector2 door, out int building);
        bool TrySpot(System.Random rng, int id, Vector2 from, float front, out VillageSpots.Spot spot);
        void LeaveSpot(int id);
    }
}
