// Small working replacement for ModelReplacementAPI 2.4.20: puts, finds and removes one replacement model a player.
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using static UnityEngine.HumanBodyBones;
using Object = UnityEngine.Object;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        static readonly HashSet<Type> exceptions = new();
        public static void RegisterModelReplacementException(Type type) => exceptions.Add(type);
        public static void SetPlayerModelReplacement(PlayerControllerB player, Type type)
        {
            var current = player.GetComponent<BodyReplacementBase>();
            if (current != null && current.GetType() == type) return;
            Object.Destroy(current);
            player.gameObject.AddComponent(type);
        }
        public static bool GetPlayerModelReplacement(PlayerControllerB player, ref BodyReplacementBase replacement) => (replacement = player.GetComponent<BodyReplacementBase>()) != null;
        public static void RemovePlayerModelReplacement(PlayerControllerB player) => Object.Destroy(player.GetComponent<BodyReplacementBase>());
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        public Avatar avatar;
        protected abstract GameObject LoadAssetsAndReturnModel();
        protected abstract void AddModelScripts();
        /// <summary>
        /// This Awake only instantiates and scales the model and reads its avatar; the library's
        /// base class also drives the model every frame, which this stub never does.
        /// </summary>
        protected void Awake()
        {
            try { replacementModel = Instantiate(LoadAssetsAndReturnModel()); }
            catch (Exception exception) { new ManualLogSource("ModelReplacementAPI").LogError(GetType().Name + " has no model: " + exception.Message); return; }
            replacementModel.transform.localScale = replacementModel.GetComponentInChildren<AvatarBodyUpdater.OffsetBuilder>().rootScale;
            AddModelScripts();
            avatar = replacementModel.GetComponentInChildren<Animator>().avatar;
        }
        protected void OnDestroy() => Destroy(replacementModel);
    }

    public static class AvatarBodyUpdater
    {
        public class AvatarUpdater
        {
            // The game rig's bones and their human bones, fingers left out; spine.002 and spine.003 depend on the model.
            protected static Dictionary<string, HumanBodyBones> modelToAvatarBone = new()
            {
                ["spine"] = Hips, ["spine.001"] = Spine, ["spine.004"] = Head,
                ["shoulder.L"] = LeftShoulder, ["arm.L_upper"] = LeftUpperArm, ["arm.L_lower"] = LeftLowerArm, ["hand.L"] = LeftHand,
                ["shoulder.R"] = RightShoulder, ["arm.R_upper"] = RightUpperArm, ["arm.R_lower"] = RightLowerArm, ["hand.R"] = RightHand,
                ["thigh.L"] = LeftUpperLeg, ["shin.L"] = LeftLowerLeg, ["foot.L"] = LeftFoot, ["toe.L"] = LeftToes,
                ["thigh.R"] = RightUpperLeg, ["shin.R"] = RightLowerLeg, ["foot.R"] = RightFoot, ["toe.R"] = RightToes,
            };
        }

        public class OffsetBuilder : MonoBehaviour
        {
            public Vector3 rootPositionOffset, rootScale = Vector3.one;
            public bool GenerateViewModel, RemoveHelmet, UseNoPostProcessing;
        }

        public class RotationOffset : MonoBehaviour { public Quaternion offset = Quaternion.identity; }
    }
}

namespace ModelReplacement.Monobehaviors
{
    /// <summary>
    /// Empty here; in ModelReplacementAPI these components carry the view and cosmetic handling for
    /// the player.
    /// </summary>
    public class ViewStateManager : MonoBehaviour { }
    public class MoreCompanyCosmeticManager : MonoBehaviour { }
}
