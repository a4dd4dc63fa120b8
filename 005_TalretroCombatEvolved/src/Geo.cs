using System;
using UnityEngine;

namespace Talretro.CombatEvolved
{
    /// <summary>
    /// Pitch maths for the swing tilt, in degrees, up positive.
    /// </summary>
    internal static class Geo
    {
        internal static float Clamp(float v, float lo, float hi) { return PoiseMath.Clamp(v, lo, hi); }

        // Example: 1.2 m up over 2 m gives 30.96.
        internal static float PitchTo(float dy, float d) { return (float)(Math.Atan2(dy, d) * 180.0 / Math.PI); }

        // Negative when the direction points down.
        internal static float PitchOf(Vector3 dir) { return PitchTo(dir.y, (float)Math.Sqrt(dir.x * dir.x + dir.z * dir.z)); }

        /// <summary>
        /// How far the ground rises along flatForward: the pitch of flatForward laid on the ground
        /// plane. Flat ground gives 0, a slope rising ahead a positive pitch.
        /// </summary>
        internal static float SlopePitch(Vector3 groundNormal, Vector3 flatForward) { return PitchOf(Vector3.ProjectOnPlane(flatForward, groundNormal)); }

        // A unit vector: flatForward raised by pitchDeg.
        internal static Vector3 Dir(Vector3 flatForward, float pitchDeg)
        {
            double r = pitchDeg * Math.PI / 180.0;
            return flatForward.normalized * (float)Math.Cos(r) + Vector3.up * (float)Math.Sin(r);
        }
    }
}
