/*
 * Installs a Harmony postfix on GrabbableObject.LateUpdate. After the game has placed a held item,
 * the postfix moves the item again onto the right-hand bone of the holder's MobiBodyReplacement
 * model, if there is one. Apply must be called once to install it.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MobiSuitMod
{
    internal static class V80Compatibility
    {
        internal static void Apply(ManualLogSource logger)
        {
            new Harmony("ExampleModder.MobiSuit").Patch(AccessTools.Method(typeof(GrabbableObject), nameof(GrabbableObject.LateUpdate)),
                postfix: new HarmonyMethod(typeof(V80Compatibility), nameof(HoldInMobiHand)));
            logger.LogInfo("V80 inventory compatibility fix applied.");
        }

        // After the game places a held item: the one held by Mobi's wearer goes to Mobi's right hand.
        private static void HoldInMobiHand(GrabbableObject __instance)
        {
            if (__instance.playerHeldBy == null || __instance.parentObject == null) return;
            var mobi = __instance.playerHeldBy.GetComponent<MobiBodyReplacement>();
            if (mobi == null || mobi.replacementModel == null) return;
            var hand = mobi.replacementModel.GetComponentInChildren<Animator>(true).GetBoneTransform(HumanBodyBones.RightHand);
            __instance.transform.rotation = hand.rotation;
            // The position offset is turned by the hand's rotation, so it stays fixed relative to
            // the hand.
            __instance.transform.position = hand.position + hand.rotation * __instance.itemProperties.positionOffset;
        }
    }
}
