/*
 * Selects an alternative visual look for the skill tree from a global Look index. Make maps a look
 * number to a Direction, which is a set of hooks for building, ticking, styling and reacting to
 * purchases. Only Build and Apply must be overridden, and the other hooks default to doing
 * nothing. Make returns an object only for looks 1 and 4 and returns null for any other number.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using WaterTD.Abilities;
using WaterTD.Game;
using Loc = WaterTD.Localization.Loc;

namespace WaterTD.Meta
{
    public static class TreeLab
    {
        public static int          Look;
        public static void         Reset() { Look = 0; }
        /// <summary>
        /// Looks up KeepsLinks for the current Look, treating an out-of-range index as keeping
        /// links. For example, Look 2 gives true, while Look 0 or Look 7 gives false.
        /// </summary>
        public static bool         HidesLinks => Look > 0 && Look < KeepsLinks.Length && !KeepsLinks[Look];
        public abstract class Direction
        {
            public abstract void Build(RectTransform root, RectTransform content,
                                       SkillTreeAsset tree, IReadOnlyList<SkillTreeTile> tiles);
            /// <summary>
            /// The Frame is passed with in, so it is a read-only reference and the struct is not
            /// copied on each tick.
            /// </summary>
            public virtual  void Tick(in Frame frame) { }
            public abstract void Apply(SaveData save);
            public virtual  void Style    (SkillTreeTile tile, SaveData save) { }
            public virtual  void Bought   (SkillTreeTile tile,
                                           List<SkillTreeTile> opened, bool unlock) { }
            /// <summary>
            /// Defaults to true. A look that wants the standard purchase effect must override this
            /// to return false.
            /// </summary>
            public virtual  bool OwnsBuyFx => true;
            public virtual  void Sea      (Material sea) { }
            public virtual  void Quiet    () { }
            public virtual  void Destroy  () { }
        }
        public struct Frame
        {
            public float           now;
            public float           zoom;
            public float           unitPx;
            public Rect            visible;
            public SkillTreeTile   hovered;
            public RectTransform   panel;
        }
        /// <summary>
        /// Has one entry per look index from 0 to 4. Only look 0 keeps links.
        /// </summary>
        public static readonly bool[] KeepsLinks = { true, false, false, false, false };
        public static Direction Make(int look) => look switch
        {
            1 => new TreeLabIce(),
            4 => new TreeLabJetties(),
            _ => null,
        };
    }
}
