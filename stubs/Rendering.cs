// Stand-in for Unity's rendering types (UnityEngine): renderers with a box for their mesh (for
// bounds), shared materials with colour properties and per-slot property blocks; cameras, sprites
// and animation clips as plain named objects.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material(string name) { this.name = name; }
        public bool HasProperty(string property) => colors.ContainsKey(property);
        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : default;
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public class Renderer : Behaviour
    {
        /// <summary>The mesh's box in local space: the stand-in for the mesh itself.</summary>
        public Vector3 meshCenter, meshSize;
        public Material[] sharedMaterials = new Material[0];
        private readonly Dictionary<int, Dictionary<string, Color>> blocks = new Dictionary<int, Dictionary<string, Color>>();

        public Bounds bounds => Physics.WorldBox(transform, meshCenter, meshSize);

        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            block.colors.Clear();
            if (blocks.TryGetValue(materialIndex, out var set))
                foreach (var kv in set) block.colors[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            blocks[materialIndex] = new Dictionary<string, Color>(block.colors);

        /// <summary>The colour this slot shows: its property block over its material.</summary>
        public Color ShownColor(int materialIndex, string property) =>
            blocks.TryGetValue(materialIndex, out var set) && set.TryGetValue(property, out Color c) ? c
                : sharedMaterials[materialIndex].GetColor(property);
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class Camera : Behaviour { }
    public class Sprite : Object { }
    public class AnimationClip : Object { }
}
