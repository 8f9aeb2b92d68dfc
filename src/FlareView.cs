/*
 * Plain data: three direction vectors, a half-height tangent and an aspect ratio.
 */
using UnityEngine;

namespace ValriNex
{
    /// <summary>
    /// Camera axes, the tangent of half the vertical view angle, and Aspect.
    /// </summary>
    public struct FlareView
    {
        public Vec3d Forward;
        public Vec3d Right;
        public Vec3d Up;
        public double TanHalfHeight;
        public double Aspect;
    }
}
