// Stand-in for the Unity engine: terrains, their data, trees and detail placement.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The stub's heightmapTexture stays 33 by 33 whatever heightmapResolution is set to. Unity's
    /// heightmap texture follows the heightmap resolution.
    /// </summary>
    [Flags]
    public enum TerrainChangedFlags
    {
        Heightmap = 1, TreeInstances = 2, DelayedHeightmapUpdate = 4, FlushEverythingImmediately = 8,
        RemoveDirtyDetailsImmediately = 16, HeightmapResolution = 32, Holes = 64, DelayedHolesUpdate = 128, WillBeDestroyed = 256
    }

    public enum DetailRenderMode { GrassBillboard, VertexLit, Grass }

    public class TreePrototype
    {
        public GameObject prefab;
        public int navMeshLod;
        public float bendFactor;
    }

    public struct TreeInstance
    {
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        public float rotation;
        public Color32 color;
        public Color32 lightmapColor;
        public int prototypeIndex;
    }

    public struct Color32 { public byte r, g, b, a; }

    public class DetailPrototype
    {
        public GameObject prototype;
        public Texture2D prototypeTexture;
        public bool usePrototypeMesh;
        public DetailRenderMode renderMode = DetailRenderMode.Grass;
        public float alignToGround;
        public float positionJitter;
        public float density = 1;
        public bool useDensityScaling;
        public float minWidth = 1, maxWidth = 2, minHeight = 1, maxHeight = 2;
        public int noiseSeed;
        public float noiseSpread = 0.1f;
        public float holeEdgePadding;
        public bool useInstancing;
    }

    public struct DetailInstanceTransform
    {
        public float posX, posY, posZ, scaleXZ, scaleY, rotationY;
    }

    public class TerrainLayer : Object
    {
        public Texture2D diffuseTexture;
        public Vector2 tileSize = new Vector2(15, 15);
    }

    public class TerrainData : Object
    {
        Vector3 _size = new Vector3(1000, 600, 1000);
        int _heightmapResolution = 33;
        float[,] _heights = new float[33, 33];
        int _detailResolution = 64, _detailResolutionPerPatch = 8;
        int[][,] _detailLayers = new int[0][,];
        DetailPrototype[] _detailPrototypes = new DetailPrototype[0];
        TreePrototype[] _treePrototypes = new TreePrototype[0];
        TreeInstance[] _treeInstances = new TreeInstance[0];

        public RenderTexture heightmapTexture { get; } = new RenderTexture(33, 33, 0);
        public Texture2D[] alphamapTextures { get; set; } = new Texture2D[0];
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];

        public Vector3 size { get { return _size; } set { _size = value; Changed(TerrainChangedFlags.Heightmap); } }
        public Bounds bounds { get { return new Bounds(_size * 0.5f, _size); } }
        public Vector3 heightmapScale { get { return new Vector3(_size.x / (_heightmapResolution - 1), _size.y, _size.z / (_heightmapResolution - 1)); } }

        public int heightmapResolution
        {
            get { return _heightmapResolution; }
            // Any value is taken as it is here, and the heights are reset to a square of that
            // size. Unity rounds the resolution to one of 33, 65, 129, 257, 513, 1025, 2049 or
            // 4097.
            set { _heightmapResolution = value; _heights = new float[value, value]; Changed(TerrainChangedFlags.HeightmapResolution); }
        }

        /// <summary>heights[y, x], normalized 0..1.</summary>
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    _heights[yBase + y, xBase + x] = heights[y, x];
            Changed(TerrainChangedFlags.Heightmap);
        }

        public float GetHeight(int x, int y) { return _heights[y, x] * _size.y; }

        /// <summary>Height at normalized coordinates, bilinear between heightmap samples.</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            int last = _heightmapResolution - 1;
            float fx = Mathf.Clamp01(x) * last, fy = Mathf.Clamp01(y) * last;
            int x0 = Math.Min((int)fx, last - 1), y0 = Math.Min((int)fy, last - 1);
            float tx = fx - x0, ty = fy - y0;
            float h0 = _heights[y0, x0] + (_heights[y0, x0 + 1] - _heights[y0, x0]) * tx;
            float h1 = _heights[y0 + 1, x0] + (_heights[y0 + 1, x0 + 1] - _heights[y0 + 1, x0]) * tx;
            return (h0 + (h1 - h0) * ty) * _size.y;
        }

        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float dx = 1f / (_heightmapResolution - 1), dz = dx;
            float hx = GetInterpolatedHeight(x + dx, y) - GetInterpolatedHeight(x - dx, y);
            float hz = GetInterpolatedHeight(x, y + dz) - GetInterpolatedHeight(x, y - dz);
            return new Vector3(-hx / (2 * dx * _size.x), 1, -hz / (2 * dz * _size.z)).normalized;
        }

        public int detailResolution { get { return _detailResolution; } }
        public int detailResolutionPerPatch { get { return _detailResolutionPerPatch; } }
        public int detailPatchCount { get { return (_detailResolution + _detailResolutionPerPatch - 1) / _detailResolutionPerPatch; } }

        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            _detailResolution = detailResolution;
            _detailResolutionPerPatch = resolutionPerPatch;
            _detailLayers = _detailLayers.Select(_ => new int[detailResolution, detailResolution]).ToArray();
            Changed(TerrainChangedFlags.RemoveDirtyDetailsImmediately);
        }

        public DetailPrototype[] detailPrototypes
        {
            get { return (DetailPrototype[])_detailPrototypes.Clone(); }
            set
            {
                _detailPrototypes = (DetailPrototype[])value.Clone();
                Array.Resize(ref _detailLayers, value.Length);
                for (int i = 0; i < _detailLayers.Length; i++)
                    if (_detailLayers[i] == null) _detailLayers[i] = new int[_detailResolution, _detailResolution];
                Changed(TerrainChangedFlags.RemoveDirtyDetailsImmediately);
            }
        }

        /// <summary>details[y, x]: the count of instances in each detail texel.</summary>
        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            for (int y = 0; y < details.GetLength(0); y++)
                for (int x = 0; x < details.GetLength(1); x++)
                    _detailLayers[layer][yBase + y, xBase + x] = details[y, x];
            Changed(TerrainChangedFlags.RemoveDirtyDetailsImmediately);
        }

        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            var r = new int[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    r[y, x] = _detailLayers[layer][yBase + y, xBase + x];
            return r;
        }

        /// <summary>
        /// For each detail texel of the patch, count x density instances at random spots inside the
        /// texel, on the heightmap, sized between the prototype's min and max, turned about Y; in
        /// terrain-local coordinates.
        /// </summary>
        public DetailInstanceTransform[] ComputeDetailInstanceTransforms(int patchX, int patchY, int layer, float density, out Bounds bounds)
        {
            var proto = _detailPrototypes[layer];
            var random = new System.Random(((patchX * 73856093) ^ (patchY * 19349663) ^ (layer * 83492791)) + proto.noiseSeed);
            var list = new System.Collections.Generic.List<DetailInstanceTransform>();
            int res = _detailResolution, per = _detailResolutionPerPatch;
            for (int ty = patchY * per; ty < Math.Min((patchY + 1) * per, res); ty++)
                for (int tx = patchX * per; tx < Math.Min((patchX + 1) * per, res); tx++)
                {
                    int count = (int)(_detailLayers[layer][ty, tx] * density);
                    for (int i = 0; i < count; i++)
                    {
                        float nx = (tx + (float)random.NextDouble()) / res, nz = (ty + (float)random.NextDouble()) / res;
                        list.Add(new DetailInstanceTransform
                        {
                            posX = nx * _size.x, posZ = nz * _size.z, posY = GetInterpolatedHeight(nx, nz),
                            scaleXZ = proto.minWidth + (proto.maxWidth - proto.minWidth) * (float)random.NextDouble(),
                            scaleY = proto.minHeight + (proto.maxHeight - proto.minHeight) * (float)random.NextDouble(),
                            rotationY = (float)(random.NextDouble() * Math.PI * 2)
                        });
                    }
                }
            bounds = new Bounds();
            if (list.Count > 0)
            {
                bounds = new Bounds(new Vector3(list[0].posX, list[0].posY, list[0].posZ), Vector3.zero);
                foreach (var d in list)
                {
                    bounds.Encapsulate(new Vector3(d.posX, d.posY, d.posZ));
                    bounds.Encapsulate(new Vector3(d.posX, d.posY + d.scaleY, d.posZ));
                }
            }
            return list.ToArray();
        }

        public TreePrototype[] treePrototypes
        {
            get { return (TreePrototype[])_treePrototypes.Clone(); }
            set { _treePrototypes = (TreePrototype[])value.Clone(); Changed(TerrainChangedFlags.TreeInstances); }
        }

        public TreeInstance[] treeInstances
        {
            get { return (TreeInstance[])_treeInstances.Clone(); }
            set { _treeInstances = (TreeInstance[])value.Clone(); Changed(TerrainChangedFlags.TreeInstances); }
        }

        /// <summary>Sends OnTerrainChanged to the components of every terrain using this data.</summary>
        void Changed(TerrainChangedFlags flags)
        {
            foreach (var t in FindObjectsByType<Terrain>(FindObjectsSortMode.None).Where(t => t.terrainData == this))
                foreach (var c in t.GetComponents<Component>())
                    if (c is Behaviour b && b.isActiveAndEnabled) Messages.Send(c, "OnTerrainChanged", flags);
        }
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public float detailObjectDensity { get; set; } = 1f;
        public float detailObjectDistance { get; set; } = 80f;
        public float treeDistance { get; set; } = 5000f;
        public bool drawTreesAndFoliage { get; set; } = true;
        public Material materialTemplate { get; set; }
        /// <summary>
        /// This normal map is also fixed at 33 by 33. In Unity, the terrain's normal map follows
        /// the heightmap resolution.
        /// </summary>
        public RenderTexture normalmapTexture { get; } = new RenderTexture(33, 33, 0);
        public Terrain leftNeighbor { get; private set; }
        public Terrain rightNeighbor { get; private set; }
        public Terrain topNeighbor { get; private set; }
        public Terrain bottomNeighbor { get; private set; }

        public void SetNeighbors(Terrain left, Terrain top, Terrain right, Terrain bottom)
        {
            leftNeighbor = left; topNeighbor = top; rightNeighbor = right; bottomNeighbor = bottom;
        }
    }
}
