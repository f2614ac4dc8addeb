/*
 * Lists the three dot shapes a renderer can choose between: round, square and pixel square.
 */
using UnityEngine;

namespace WaterTD.FluidRendering
{
    public enum DotShape { Round, Square, PixelSquare }
}
