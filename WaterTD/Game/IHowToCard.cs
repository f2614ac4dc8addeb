using System;
using UnityEngine;

namespace WaterTD.Game
{
    /// <summary>A how-to card the menu side builds for the pause menu's guides.</summary>
    public interface IHowToCard
    {
        GameObject Root { get; }
        bool IsOpen { get; }
        /// <summary>
        /// Settable, so assigning replaces any earlier handler rather than adding to it.
        /// </summary>
        Action Closed { get; set; }
        bool Open(string id);
        void Close();
    }
}
