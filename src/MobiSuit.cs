/*
 * Gives one configured Steam account's player a humanoid body loaded from a VRM file beside the
 * plugin, through ModelReplacementAPI. Awake binds the settings, checks the ID and applies a
 * compatibility step. Update then polls the round's players four times a second: the first
 * eligible player's material starts a one-time template import, and later scans assign or remove
 * the replacement. LoadTemplate imports the VRM through MobiMaterialGenerator, strips the
 * importer's scripts, corrects bone rotations with MobiRig and stores root offsets.
 * MobiBodyReplacement hands that cached template to the API, and any import or assignment failure
 * stops further attempts until restart.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using ModelReplacement.Monobehaviors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UniGLTF;
using UniVRM10;
using UnityEngine;
using VRMShaders;

namespace MobiSuitMod
{
    [BepInPlugin("ExampleModder.MobiSuit", "Mobi Suit", "1.0.3")]
    [BepInDependency("meow.ModelReplacementAPI", "2.4.20")]
    public sealed class MobiSuitPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; MobiBodyReplacement reads it to reach Template.
        /// </summary>
        internal static MobiSuitPlugin Instance;
        /// <summary>
        /// Stays null until LoadTemplate succeeds, so Update only tries assignment after a finished
        /// import.
        /// </summary>
        internal GameObject Template;
        internal ConfigEntry<bool> GenerateArms, RemoveHelmet;
        internal ConfigEntry<float> ModelScale;
        private ConfigEntry<string> steamId;
        private float nextScan;
        /// <summary>
        /// loading stops a second import from starting while the first is still awaiting; either
        /// failure flag halts Update for the rest of the session.
        /// </summary>
        private bool loading, loadFailed, assignmentFailed;

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            steamId = Config.Bind("Assignment", "SteamID64", "76561198000000001", "Only this Steam account receives Mobi. Use a 17-digit Steam64 ID. Restart after editing.");
            GenerateArms = Config.Bind("Appearance", "GenerateFirstPersonArms", false, "Generate Mobi first-person arms using ModelReplacementAPI. Optional and disabled by default.");
            RemoveHelmet = Config.Bind("Appearance", "RemoveHelmet", false, "Hide the helmet for Mobi's local player.");
            // The same value feeds both the template's root scale and its root position offset, so
            // the model is both sized and offset for the chosen scale.
            ModelScale = Config.Bind("Appearance", "Scale", 1f, new ConfigDescription("Scale multiplier after the API's normal player-height adjustment.", new AcceptableValueRange<float>(0.25f, 2f)));

            // Returning with enabled false also stops Update, so a bad ID means no scanning at
            // all.
            if (!Assignment.TryParse(steamId.Value, out var id))
            {
                Logger.LogError("Invalid SteamID64. Mobi is disabled until the configuration is corrected and the game restarted.");
                enabled = false;
                return;
            }

            try
            {
                // A throw here disables the plugin the same way an invalid ID does.
                V80Compatibility.Apply(Logger);
            }
            catch (Exception exception)
            {
                Logger.LogError("Mobi could not initialize the V80 inventory compatibility fix. " + exception);
                enabled = false;
                return;
            }

            ModelReplacementAPI.RegisterModelReplacementException(typeof(MobiBodyReplacement));
            Logger.LogInfo("Mobi Suit ready for Steam64 " + id + ". Waiting for the player to join.");
        }

        private void Update()
        {
            // Polls on unscaled time, so the four-per-second rate holds even when the game's time
            // scale changes.
            if (Time.unscaledTime < nextScan || loadFailed || assignmentFailed) return;
            nextScan = Time.unscaledTime + .25f;

            // Parsed again on every scan; an invalid value just makes each scan return quietly.
            if (!Assignment.TryParse(steamId.Value, out var configuredId)) return;
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;

            BodyReplacementBase assigned = null;
            foreach (var player in round.allPlayerScripts)
            {
                if (player == null) continue;
                var replacement = player.GetComponent<MobiBodyReplacement>();
                // A player who still wears this replacement but left mid-game or no longer matches
                // the ID loses it before any other check.
                if (replacement != null && (player.disconnectedMidGame || !Assignment.Matches(configuredId, player.playerSteamId)))
                {
                    ModelReplacementAPI.RemovePlayerModelReplacement(player);
                    continue;
                }

                if (!player.gameObject.activeInHierarchy || player.disconnectedMidGame || !Assignment.Matches(configuredId, player.playerSteamId)) continue;
                // Waits until the API's per-player components exist, so assignment is not tried on
                // a half-set-up player.
                if (player.GetComponent<ViewStateManager>() == null || player.GetComponent<MoreCompanyCosmeticManager>() == null) continue;
                // Skips any player who already has a replacement of any type, so a Mobi body is
                // applied once and other replacements are left alone.
                if (ModelReplacementAPI.GetPlayerModelReplacement(player, ref assigned)) continue;

                // With no template yet, the loop breaks: the first eligible player both supplies
                // the game material for the import and ends this scan, and later scans do the
                // assignment once Template is set.
                if (Template == null)
                {
                    if (!loading && player.thisPlayerModel != null && player.thisPlayerModel.sharedMaterial != null)
                        LoadTemplate(player.thisPlayerModel.sharedMaterial);
                    break;
                }

                try
                {
                    ModelReplacementAPI.SetPlayerModelReplacement(player, typeof(MobiBodyReplacement));
                    if (ModelReplacementAPI.GetPlayerModelReplacement(player, ref assigned) && assigned is MobiBodyReplacement)
                    {
                        // The API can record the replacement yet leave its model or avatar unset;
                        // that case is removed and counted as a permanent failure.
                        if (assigned.replacementModel == null || assigned.avatar == null)
                        {
                            assignmentFailed = true;
                            ModelReplacementAPI.RemovePlayerModelReplacement(player);
                            Logger.LogError("Mobi did not finish initialization. Check the earlier API error and restart after fixing it.");
                            break;
                        }
                        Logger.LogInfo("Applied Mobi to " + player.playerUsername + " (" + player.playerSteamId + ").");
                    }
                }
                catch (Exception exception)
                {
                    assignmentFailed = true;
                    Logger.LogError("Mobi assignment failed; further attempts stopped. Restart after fixing the cause. " + exception);
                }
            }
        }

        /// <summary>
        /// Holds the assets whose ownership the VRM runtime hands over, so the failure path can
        /// destroy them.
        /// </summary>
        private readonly List<UnityEngine.Object> ownedResources = new List<UnityEngine.Object>();

        /// <summary>
        /// The key is ignored; only non-null objects are kept.
        /// </summary>
        private void TakeResource(SubAssetKey key, UnityEngine.Object value)
        {
            if (value != null)
                ownedResources.Add(value);
        }

        /// <summary>
        /// Exceptions never leave this method because the catch and finally handle every failure,
        /// and the finally always clears loading.
        /// </summary>
        private async void LoadTemplate(Material gameMaterial)
        {
            loading = true;
            GameObject root = null;
            MobiMaterialGenerator generator = null;
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(Info.Location), "Mobi.vrm");
                // The VRM must sit in the same folder as the plugin assembly.
                if (!File.Exists(path)) throw new FileNotFoundException("Keep Mobi.vrm beside MobiSuit.dll.", path);

                Logger.LogInfo("Importing Mobi VRM. The first load may take a few seconds.");
                generator = new MobiMaterialGenerator(gameMaterial);
                var instance = await Vrm10.LoadPathAsync(
                    path, true, ControlRigGenerationOption.None, false, null, null, generator, null, default);
                if (instance == null) throw new InvalidOperationException("UniVRM returned no model.");

                root = instance.gameObject;
                root.name = "Mobi Suit cached template";
                root.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                root.transform.localScale = Vector3.one;
                DontDestroyOnLoad(root);

                var runtime = root.GetComponent<RuntimeGltfInstance>();
                // Moves the imported meshes, textures and materials into ownedResources; without
                // this the failure path would have nothing to clean up.
                if (runtime != null) runtime.TransferOwnership(TakeResource);

                // Strip every script so only the skeleton and meshes remain.
                foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true)) script.enabled = false;
                // Scripts are disabled before the instance component is destroyed, and any that
                // remain are then destroyed, leaving only transforms, renderers and the Animator.
                UnityEngine.Object.DestroyImmediate(instance);
                foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (script != null) UnityEngine.Object.DestroyImmediate(script);

                var animator = root.GetComponentInChildren<Animator>(true);
                // The Animator stays for its avatar and bone lookups but is disabled so it does
                // not drive the template itself.
                if (animator == null || animator.avatar == null || !animator.avatar.isValid || !animator.avatar.isHuman)
                    throw new InvalidOperationException("Mobi needs a valid humanoid Avatar.");
                animator.enabled = false;

                // These four bones are checked because the rig and offset steps below look bones
                // up by humanoid slot.
                if (animator.GetBoneTransform(HumanBodyBones.Hips) == null ||
                    animator.GetBoneTransform(HumanBodyBones.Spine) == null ||
                    animator.GetBoneTransform(HumanBodyBones.LeftHand) == null ||
                    animator.GetBoneTransform(HumanBodyBones.RightHand) == null)
                    throw new InvalidOperationException("Mobi is missing a required humanoid bone.");

                MobiRig.Apply(animator);

                var offsets = animator.gameObject.AddComponent<AvatarBodyUpdater.OffsetBuilder>();
                // For example, a Scale of 0.5 gives a root scale of (0.5, 0.5, 0.5).
                offsets.rootScale = Vector3.one * ModelScale.Value;
                offsets.GenerateViewModel = GenerateArms.Value;
                offsets.RemoveHelmet = RemoveHelmet.Value;
                offsets.UseNoPostProcessing = false;

                var meshes = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (meshes.Length == 0) throw new InvalidOperationException("Mobi has no skinned meshes.");
                // Starting from the first mesh's bounds and encapsulating every mesh gives one box
                // around the whole model; including the first mesh twice does not change it.
                Bounds box = meshes[0].bounds;
                foreach (var mesh in meshes) box.Encapsulate(mesh.bounds);
                offsets.rootPositionOffset = ReferencePose.CalculateRootOffset(animator, box, ModelScale.Value);

                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    // The template is kept hidden; AddModelScripts turns renderers back on for the
                    // replacement model, and updateWhenOffscreen keeps skinned bounds current as
                    // the body animates.
                    renderer.enabled = false;
                    renderer.receiveShadows = true;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
                    if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
                }

                Template = root;
                Logger.LogInfo("Mobi humanoid template loaded. Player assignment will now use ModelReplacementAPI.");
            }
            catch (Exception exception)
            {
                loadFailed = true;
                // Destroys the partly built root and every taken-over asset so a failed import
                // leaves nothing behind.
                if (root != null) Destroy(root);
                foreach (var resource in ownedResources) Destroy(resource);
                Logger.LogError("Mobi VRM import failed; further attempts stopped. " + exception);
            }
            finally
            {
                // Runs on success and failure alike, destroying the generator's material copy once
                // the import no longer needs it.
                generator?.Dispose();
                loading = false;
            }
        }
    }

    public static class Assignment
    {
        public static bool TryParse(string value, out ulong id)
        {
            id = 0;
            // Requires exactly 17 characters, the fixed prefix, a successful parse and a value
            // above the fixed lower bound. A failed prefix check leaves id at 0, but a parsed
            // value at or below the bound keeps its number while the method still returns false.
            return value != null && value.Length == 17 && value.StartsWith("7656119", StringComparison.Ordinal) &&
                   ulong.TryParse(value, out id) && id > 76561197960265728UL;
        }
        /// <summary>
        /// A zero on either side never matches, so an unset player Steam ID cannot equal the
        /// configured one.
        /// </summary>
        public static bool Matches(ulong configured, ulong actual) => configured != 0 && actual != 0 && configured == actual;
    }

    public sealed class MobiBodyReplacement : BodyReplacementBase
    {
        protected override void AddModelScripts()
        {
            // Undoes the hiding done in LoadTemplate.
            foreach (var renderer in replacementModel.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
        }

        protected override GameObject LoadAssetsAndReturnModel()
        {
            var plugin = MobiSuitPlugin.Instance;
            if (plugin == null || plugin.Template == null) throw new InvalidOperationException("Mobi template is not ready.");
            // Scale and pose are reset on every call, so each assignment starts from a neutral
            // template transform.
            plugin.Template.transform.localScale = Vector3.one;
            plugin.Template.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            return plugin.Template;
        }
    }

    internal sealed class MobiRig : AvatarBodyUpdater.AvatarUpdater
    {
        internal static void Apply(Animator animator)
        {
            // Restores each bone's rest rotation from the avatar's skeleton description, matching
            // by name; with duplicate names only the first transform found is set.
            var bones = animator.gameObject.GetComponentsInChildren<Transform>(true);
            foreach (var source in animator.avatar.humanDescription.skeleton)
            {
                var bone = bones.FirstOrDefault(value => value.name == source.name);
                if (bone != null) bone.localRotation = source.rotation;
            }

            var references = ReferencePose.GetRotations();
            var names = new Dictionary<string, HumanBodyBones>(modelToAvatarBone);
            // With an UpperChest bone, spine.002 maps to Chest and spine.003 to UpperChest;
            // without one, spine.003 maps to Chest.
            bool modern = animator.GetBoneTransform(HumanBodyBones.UpperChest) != null;
            if (modern) names["spine.002"] = HumanBodyBones.Chest;
            names["spine.003"] = modern ? HumanBodyBones.UpperChest : HumanBodyBones.Chest;

            foreach (var entry in names)
            {
                var bone = animator.GetBoneTransform(entry.Value);
                // Bones missing from the rig or from the reference pose are skipped.
                if (bone == null || !references.TryGetValue(entry.Key, out var reference)) continue;
                var offset = bone.gameObject.AddComponent<AvatarBodyUpdater.RotationOffset>();
                // The offset is the rotation from the reference pose to the bone's current world
                // rotation; a bone already matching its reference gets the identity.
                offset.offset = Quaternion.Inverse(reference) * bone.rotation;
            }
        }
    }

    internal sealed class MobiMaterialGenerator : IMaterialDescriptorGenerator, IDisposable
    {
        private readonly Material template;
        /// <summary>
        /// Works on a copy so the game's own material is never changed; Dispose destroys only that
        /// copy.
        /// </summary>
        public MobiMaterialGenerator(Material gameMaterial) { template = new Material(gameMaterial); }
        public void Dispose() { UnityEngine.Object.Destroy(template); }
        public MaterialDescriptor GetGltfDefault() => Describe("Mobi Default", null, null);
        public MaterialDescriptor Get(GltfData data, int index)
        {
            // Index is the glTF material index that UniVRM asks for, and the name is taken from
            // that material.
            var source = data.GLTF.materials[index];
            return Describe(source.name, data, source);
        }

        private MaterialDescriptor Describe(string name, GltfData data, glTFMaterial source)
        {
            var textures = new Dictionary<string, TextureDescriptor>();
            // Only the base color texture is carried over; a material without one gets no texture
            // entries.
            if (source != null && GltfPbrTextureImporter.TryBaseColorTexture(data, source, out _, out var texture))
                textures["_BaseColorMap"] = texture;
            Color albedo = Color.white;
            if (source != null && source.pbrMetallicRoughness != null && source.pbrMetallicRoughness.baseColorFactor != null)
            {
                var factor = source.pbrMetallicRoughness.baseColorFactor;
                // A factor whose length is not four leaves the albedo white.
                if (factor.Length == 4) albedo = new Color(factor[0], factor[1], factor[2], factor[3]);
            }
            return new MaterialDescriptor(
                name,
                template.shader,
                null,
                textures,
                new Dictionary<string, float>(),
                new Dictionary<string, Color>(),
                new Dictionary<string, Vector4>(),
                new Action<Material>[]
                {
                    material =>
                    {
                        // CopyPropertiesFromMaterial overwrites the imported base texture, scale
                        // and offset, so they are saved first and written back afterwards.
                        var baseTexture = material.GetTexture("_BaseColorMap");
                        var scale = material.GetTextureScale("_BaseColorMap");
                        var offset = material.GetTextureOffset("_BaseColorMap");
                        material.CopyPropertiesFromMaterial(template);
                        material.SetTexture("_BaseColorMap", baseTexture);
                        material.SetTextureScale("_BaseColorMap", scale);
                        material.SetTextureOffset("_BaseColorMap", offset);
                        material.SetColor("_BaseColor", albedo);
                        // Smoothness, metallic, normal strength, mask, emission and alpha clipping
                        // are all cleared, so only the base texture and color shape the look.
                        material.SetFloat("_Smoothness", 0);
                        material.SetFloat("_Metallic", 0);
                        material.SetFloat("_NormalScale", 0);
                        material.SetTexture("_MaskMap", null);
                        material.SetColor("_EmissiveColor", Color.black);
                        material.SetFloat("_AlphaCutoffEnable", 0);
                        material.DisableKeyword("_ALPHATEST_ON");
                    }
                });
        }
    }
}
