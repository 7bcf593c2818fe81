using System.Collections.Generic;
using UnityEngine;

namespace MobiSuitMod
{
    internal static class ReferencePose
    {
        // The game rig's T-pose: it faces +Z, bones point along their local +Y, and the hips stand this high.
        private const float HipHeight = 1f;
        private const float Half = .70710678f;
        private static readonly Quaternion Up = Quaternion.identity, Left = new Quaternion(0, 0, Half, Half), Right = new Quaternion(0, 0, -Half, Half),
            Down = new Quaternion(0, 0, 1, 0), Forward = new Quaternion(Half, 0, 0, Half);

        internal static Dictionary<string, Quaternion> GetRotations()
        {
            var rotations = new Dictionary<string, Quaternion>();
            foreach (var bone in new[] { "spine", "spine.001", "spine.002", "spine.003", "spine.004" }) rotations[bone] = Up;
            foreach (var (side, outward) in new[] { ("L", Left), ("R", Right) })
            {
                foreach (var bone in new[] { "shoulder.{0}", "arm.{0}_upper", "arm.{0}_lower", "hand.{0}" }) rotations[string.Format(bone, side)] = outward;
                rotations["thigh." + side] = rotations["shin." + side] = Down;
                rotations["foot." + side] = rotations["toe." + side] = Forward;
            }
            return rotations;
        }

        // The hips' offset, in their frame, that stands the scaled model on the player's floor.
        internal static Vector3 CalculateRootOffset(Animator animator, Bounds box, float scale) =>
            Vector3.up * ((animator.GetBoneTransform(HumanBodyBones.Hips).position.y - box.min.y) * scale - HipHeight);
    }
}
