// Stand-in for the Unity engine: Terrain and TerrainData keep heights and trees; height samples are real, nothing is drawn.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct TreeInstance
    {
        public Vector3 position;
        public float widthScale, heightScale, rotation;
        public Color32 color, lightmapColor;
        public int prototypeIndex;
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
        public float bendFactor { get; set; }
    }

    public sealed class DetailPrototype
    {
        public GameObject prototype { get; set; }
        public bool usePrototypeMesh { get; set; }
    }

    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
        public Vector2 tileOffset { get; set; }
    }

    public sealed class TerrainData : Object
    {
        int res = 33;
        float[] heights = new float[33 * 33];   // normalised 0..1, row z, column x
        TreeInstance[] trees = new TreeInstance[0];
        TreePrototype[] treeProtos = new TreePrototype[0];
        RenderTexture hmap;

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        /// <summary>
        /// Read-only in this stub; Unity's heightmapResolution can also be set.
        /// </summary>
        public int heightmapResolution => res;
        public RenderTexture heightmapTexture => hmap != null ? hmap : hmap = new RenderTexture(res, res, 0, RenderTextureFormat.R8) { name = "HeightmapTexture" };
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        public DetailPrototype[] detailPrototypes { get; set; } = new DetailPrototype[0];
        public TreePrototype[] treePrototypes { get => (TreePrototype[])treeProtos.Clone(); set => treeProtos = (TreePrototype[])value.Clone(); }
        public TreeInstance[] treeInstances { get => (TreeInstance[])trees.Clone(); set => SetTreeInstances(value, false); }
        public int treeInstanceCount => trees.Length;
        public void SetTreeInstances(TreeInstance[] instances, bool snapToHeightmap)
        {
            trees = (TreeInstance[])instances.Clone();
            if (snapToHeightmap) for (int i = 0; i < trees.Length; i++) trees[i].position.y = GetInterpolatedHeight(trees[i].position.x, trees[i].position.z) / Math.Max(size.y, 1e-6f);
        }
        /// <summary>
        /// This does nothing in this stub; Unity rebuilds its prototype data here.
        /// </summary>
        public void RefreshPrototypes() { }

        // Heights of a square grid res x res (res = 2^n + 1), values 0..1 of size.y.
        public void SetHeights(int xBase, int yBase, float[,] h)
        {
            int rows = h.GetLength(0), cols = h.GetLength(1);
            // In this stub, a square array at (0, 0) of another size changes the resolution, and
            // samples outside the grid are dropped; Unity keeps heightmapResolution and throws an
            // ArgumentException for an array that does not fit.
            if (xBase == 0 && yBase == 0 && rows == cols && rows != res) { res = rows; heights = new float[res * res]; }
            for (int z = 0; z < rows; z++)
                for (int x = 0; x < cols; x++)
                    if (z + yBase < res && x + xBase < res) heights[(z + yBase) * res + x + xBase] = Mathf.Clamp01(h[z, x]);
        }
        // Bilinear height in metres at normalised (x, y) across the terrain.
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (res - 1), fz = Mathf.Clamp01(y) * (res - 1);
            int x0 = Math.Min((int)fx, res - 2), z0 = Math.Min((int)fz, res - 2);
            float tx = fx - x0, tz = fz - z0;
            float a = Mathf.Lerp(heights[z0 * res + x0], heights[z0 * res + x0 + 1], tx);
            float b = Mathf.Lerp(heights[(z0 + 1) * res + x0], heights[(z0 + 1) * res + x0 + 1], tx);
            return Mathf.Lerp(a, b, tz) * size.y;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains => FindObjectsByType<Terrain>(FindObjectsSortMode.InstanceID).Where(t => t.isActiveAndEnabled).ToArray();
        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.TwoSided;
        public float basemapDistance { get; set; } = 1000f;
        public float detailObjectDensity { get; set; } = 1f;
        public float detailObjectDistance { get; set; } = 80f;
        public float treeDistance { get; set; } = 5000f;
        public float treeBillboardDistance { get; set; } = 50f;
        public float treeCrossFadeLength { get; set; } = 5f;
        public int treeMaximumFullLODCount { get; set; } = 50;
        public float treeLODBiasMultiplier { get; set; } = 1f;

        // Height in metres above the terrain's own origin, as Unity gives it.
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f;
            var p = worldPosition - transform.position; var s = terrainData.size;
            return terrainData.GetInterpolatedHeight(s.x > 0 ? p.x / s.x : 0f, s.z > 0 ? p.z / s.z : 0f);
        }
    }
}
