// Small working replacement for UniVRM 1.0: reads a VRM 1.0 GLB into GameObjects, renderers, materials and a humanoid Avatar.
using System.Text;
using System.Text.Json;
using UniGLTF;
using UnityEngine;
using VRMShaders;

namespace System.Runtime.CompilerServices { internal static class IsExternalInit { } }

namespace VRMShaders
{
    public readonly record struct SubAssetKey(Type Type, string Name);
    public record TextureDescriptor(string Name);
    public record MaterialDescriptor(string Name, Shader Shader, int? RenderQueue, IReadOnlyDictionary<string, TextureDescriptor> TextureSlots,
        IReadOnlyDictionary<string, float> FloatValues, IReadOnlyDictionary<string, Color> Colors, IReadOnlyDictionary<string, Vector4> Vectors, IReadOnlyList<Action<Material>> Actions);
}

namespace UniGLTF
{
    public class glTF { public glTFMaterial[] materials; public glTFNode[] nodes; public glTFMesh[] meshes; public glTFAccessor[] accessors; public Dictionary<string, JsonElement> extensions = new(); }
    public class glTFMaterial { public string name; public glTFPbrMetallicRoughness pbrMetallicRoughness; }
    public class glTFPbrMetallicRoughness { public float[] baseColorFactor; public glTFTextureInfo baseColorTexture; }
    public class glTFTextureInfo { public int index; }
    public class glTFNode { public string name; public int[] children = []; public float[] translation, rotation, scale; public int? mesh; }
    public class glTFMesh { public glTFPrimitive[] primitives; }
    public class glTFPrimitive { public Dictionary<string, int> attributes; public int? material; }
    public class glTFAccessor { public float[] min, max; }
    public class GltfData { public glTF GLTF; }

    public interface IMaterialDescriptorGenerator
    {
        MaterialDescriptor Get(GltfData data, int i);
        MaterialDescriptor GetGltfDefault();
    }

    public static class GltfPbrTextureImporter
    {
        public static bool TryBaseColorTexture(GltfData data, glTFMaterial src, out SubAssetKey key, out TextureDescriptor desc)
        {
            desc = src.pbrMetallicRoughness?.baseColorTexture is { } texture ? new TextureDescriptor("texture" + texture.index) : null;
            key = new SubAssetKey(typeof(Texture), desc?.Name);
            return desc != null;
        }
    }

    public delegate void TakeResponsibilityForDestroyObjectFunc(SubAssetKey key, UnityEngine.Object obj);

    public class RuntimeGltfInstance : MonoBehaviour
    {
        internal readonly Dictionary<SubAssetKey, UnityEngine.Object> resources = new();
        internal T Own<T>(SubAssetKey key, Func<T> make) where T : UnityEngine.Object => (T)(resources.TryGetValue(key, out var made) ? made : resources[key] = make());
        public void TransferOwnership(TakeResponsibilityForDestroyObjectFunc take)
        {
            foreach (var resource in resources) take(resource.Key, resource.Value);
            resources.Clear();
        }
        void OnDestroy() { foreach (var resource in resources.Values) Destroy(resource); }
    }
}

namespace UniVRM10
{
    public enum ControlRigGenerationOption { None, Generate }
    public class Vrm10Instance : MonoBehaviour { }

    public static class Vrm10
    {
        /// <summary>
        /// Reads only the GLB's JSON chunk and completes synchronously. The VRM 0.x, rig, caller,
        /// texture deserializer, meta callback and cancellation arguments are ignored here, though
        /// UniVRM uses them.
        /// </summary>
        public static Task<Vrm10Instance> LoadPathAsync(string path, bool canLoadVrm0X, ControlRigGenerationOption controlRigGenerationOption, bool showMeshes,
            object awaitCaller, object textureDeserializer, IMaterialDescriptorGenerator materialGenerator, object vrmMetaInformationCallback, CancellationToken ct)
        {
            var bytes = File.ReadAllBytes(path);
            if (Encoding.ASCII.GetString(bytes, 0, 4) != "glTF") throw new FormatException(path + " is not a GLB file.");
            var gltf = JsonSerializer.Deserialize<glTF>(Encoding.UTF8.GetString(bytes, 20, BitConverter.ToInt32(bytes, 12)), new JsonSerializerOptions { IncludeFields = true });
            var root = new GameObject(Path.GetFileNameWithoutExtension(path));
            var runtime = root.AddComponent<RuntimeGltfInstance>();
            var nodes = gltf.nodes.Select(node => new GameObject(node.name).transform).ToArray();
            foreach (var node in nodes) node.parent = root.transform;
            // glTF is right-handed, Unity left-handed: X is mirrored.
            for (int i = 0; i < nodes.Length; i++)
            {
                var node = gltf.nodes[i];
                foreach (var child in node.children) nodes[child].parent = nodes[i];
                if (node.translation is [var x, var y, var z]) nodes[i].localPosition = new Vector3(-x, y, z);
                if (node.rotation is [var rx, var ry, var rz, var rw]) nodes[i].localRotation = new Quaternion(rx, -ry, -rz, rw);
                if (node.scale is [var sx, var sy, var sz]) nodes[i].localScale = new Vector3(sx, sy, sz);
                if (node.mesh is not int mesh) continue;
                // Renderers get no mesh data or skin here, only bounds and a material; UniVRM
                // builds the mesh and its bone weights.
                var renderer = nodes[i].gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.enabled = showMeshes;
                var primitives = gltf.meshes[mesh].primitives;
                renderer.bounds = primitives.Select(primitive => gltf.accessors[primitive.attributes["POSITION"]])
                    .Select(box => new Bounds { min = new Vector3(-box.max[0], box.min[1], box.min[2]), max = new Vector3(-box.min[0], box.max[1], box.max[2]) })
                    .Aggregate((all, box) => { all.Encapsulate(box); return all; });
                // Only the first primitive's material is used for the whole renderer; UniVRM gives
                // each primitive its own submesh material.
                var index = primitives[0].material;
                renderer.sharedMaterial = runtime.Own(new SubAssetKey(typeof(Material), "material" + index), () =>
                {
                    var descriptor = index is int i ? materialGenerator.Get(new GltfData { GLTF = gltf }, i) : materialGenerator.GetGltfDefault();
                    var material = new Material(descriptor.Shader) { name = descriptor.Name };
                    foreach (var slot in descriptor.TextureSlots)
                        material.SetTexture(slot.Key, runtime.Own(new SubAssetKey(typeof(Texture), slot.Value.Name), () => new Texture { name = slot.Value.Name }));
                    foreach (var value in descriptor.FloatValues) material.SetFloat(value.Key, value.Value);
                    foreach (var value in descriptor.Colors) material.SetColor(value.Key, value.Value);
                    foreach (var value in descriptor.Vectors) material.SetVector(value.Key, value.Value);
                    foreach (var action in descriptor.Actions) action(material);
                    return material;
                });
            }
            var human = gltf.extensions["VRMC_vrm"].GetProperty("humanoid").GetProperty("humanBones").EnumerateObject().Select(bone => new HumanBone
                { humanName = char.ToUpperInvariant(bone.Name[0]) + bone.Name.Substring(1), boneName = gltf.nodes.ElementAtOrDefault(bone.Value.GetProperty("node").GetInt32())?.name }).ToArray();
            root.AddComponent<Animator>().avatar = new Avatar
            {
                humanDescription = new HumanDescription { human = human, skeleton = nodes.Select(node => new SkeletonBone { name = node.name, rotation = node.localRotation }).ToArray() },
                isHuman = human.Any(bone => bone.humanName == "Hips"),
                isValid = human.All(bone => bone.boneName != null),
            };
            return Task.FromResult(root.AddComponent<Vrm10Instance>());
        }
    }
}
