/*
 * Feeds a Unity terrain's detail layers into the inherited indirect detail pipeline. The terrain
 * is resolved lazily from the same GameObject, its detail patch count sizes the cell grid, and
 * per-patch transforms and normals come from TerrainData. Terrain changes to heights, holes or
 * flushed details trigger a refresh. When the base job holder has no prototype object for a
 * grass-mode layer, a shared quad loaded from Resources stands in, carrying the layer's texture.
 */
using System;
using UnityEngine;
using Unity.Collections;
using Unity.Mathematics;

namespace DraroTia.FoliageRendering
{
    /// <summary>
    /// The Terrain Detail provider is a provider for Terrain details (old grass system) that will take the details
    /// and convert them into CellSystem Details.  Grass prototypes without a mesh fall back to a textured grass quad.
    /// </summary>
    [AddComponentMenu("Foliage Renderer/Providers/Terrain Detail Provider")]
    [DefaultExecutionOrder(100)]
    public class TerrainDetailProvider : IndirectDetailProvider, ITerrainProvider
    {
        // grass
        private Terrain              _terrain;

        private TerrainData         _terrainData;

        private const string _FALLBACK_GRASS = "FR_FallbackGrassQuad";
        private static GameObject _fallback_grass;

        public virtual Terrain Terrain
        {
            get
            {
                if (_terrain == null)
                {
                    // _terrain is assigned before ApplyTerrainToCellSystem because that call reads
                    // Bounds, which reads Terrain; the nested read then returns the cached value
                    // instead of re-entering this branch.
                    _terrain = GetComponent<Terrain>();
                    if (_terrain != null)
                    {
                        _terrainData = _terrain.terrainData;
                        _bounds = BoundsForTerrain(_terrain);
                        ApplyTerrainToCellSystem(_terrain);
                    }
                }
                return _terrain;
            }
            set
            {
                // Only a changed terrain reconfigures the cell system, and value must not be null
                // when it differs, since its terrainData is read directly.
                if(_terrain != value)
                {
                    _terrain = value;
                    _terrainData = value.terrainData;
                    ApplyTerrainToCellSystem(_terrain);
                }
            }
        }

        public virtual TerrainData TerrainData
        { 
            get 
            { 
                if (_terrainData == null && Terrain != null) 
                    _terrainData = Terrain.terrainData; 
                return _terrainData; 
            } 
        }

        private void ApplyTerrainToCellSystem(Terrain terrain)
        {
            _bounds = Bounds;
            // The grid gets one cell per detail patch, detailPatchCount by 1 by detailPatchCount;
            // for example, 16 patches per side gives a 16 x 1 x 16 grid over the bounds.
            SetCellPatchSize(terrain.terrainData.detailPatchCount, 1, terrain.terrainData.detailPatchCount, Bounds);
            Refresh(true);
        }

        public override Bounds Bounds
        {
            get
            {
                // The bounds are recomputed whenever the cached value differs from
                // TerrainData.bounds; without a terrain, the last cached bounds are returned.
                if (Terrain != null && _bounds != TerrainData.bounds)
                {
                    _bounds = BoundsForTerrain(Terrain);
                }
                return _bounds;
            }
        }

        public override Vector3 Position
        {
            get
            {
                if (Terrain != null)
                {
                    return Terrain.transform.position;
                }
                else return transform.position;
            }
        }

        protected override void OnEnable()
        {
            // Ensures the terrain, and with it the cell grid, is resolved before base.OnEnable
            // runs.
            if (Terrain == null)
                Terrain = GetComponent<Terrain>();
            base.OnEnable();
    	}

        public void OnTerrainChanged(TerrainChangedFlags flags)
        {
            if (TerrainChangedFlagsIsRelevant(flags))
            {
                Refresh(false);
            }
        }

        public bool TerrainChangedFlagsIsRelevant(TerrainChangedFlags flags)
    	{
            // Only heightmap, hole and detail flush changes refresh details; every other flag is
            // ignored.
            if( flags.HasFlag(TerrainChangedFlags.Heightmap) ||
            	flags.HasFlag(TerrainChangedFlags.FlushEverythingImmediately) ||
            	flags.HasFlag(TerrainChangedFlags.RemoveDirtyDetailsImmediately) ||
            	flags.HasFlag(TerrainChangedFlags.Holes)
                )
            	return true;
            return false;
    	}

        public static GameObject Fallback_Grass
        {
            get
            {
                if (_fallback_grass == null)
                {
                    // The quad is loaded once and shared across all providers. It stays null if no
                    // such resource exists, and in that case the load is retried on the next
                    // access.
                    _fallback_grass = Resources.Load(_FALLBACK_GRASS, typeof(GameObject)) as GameObject;
                }
                return _fallback_grass;
            }
        }

        public override DetailPrototype[] DetailPrototypeArray
        {
            get
            {
                if (Terrain != null && TerrainData != null)
                {
                    return TerrainData.detailPrototypes;
                }
                else
                {
                    Debug.LogWarning("Terrain or TerrainData null.  Unable to Load Detail Prototype Array!", this);
                    // Returning an empty array rather than null lets callers iterate even when
                    // there is no terrain.
                    return new DetailPrototype[0];
                }
            }
        }

        protected override float MaxDistance
        { 
            get 
            {
                return IndirectDrawManager.instance.FindMaxDrawDistance(DrawType.Detail, Terrain);
            } 
        }

        protected override float DefaultDetailDensity 
        { 
            // This reads Terrain without a null check, so a terrain must be present.
            get { return Terrain.detailObjectDensity; } 
        }

        protected override Terrain DrawOptionsTerrain 
        { 
            get { return Terrain; } 
        }

        protected override float YClipHeight
        {
            get { return Terrain.transform.position.y; }
        }

        protected override DetailInstanceTransform[] GetDetailTransforms(int x, int y, int z, int layer, float density, out Bounds bounds)
        {
            // The y index is unused because the grid has a single layer; x and z are the detail
            // patch indices.
            return TerrainData.ComputeDetailInstanceTransforms(x, z, layer, density, out bounds);
        }

        protected override Vector3 GetNormalForPosition(int index, DetailInstanceTransform detail, float3 scalar)
        {
            // GetInterpolatedNormal takes normalized 0..1 coordinates, so scalar must map detail
            // positions into that range; for example, posX 250 with scalar.x 1/500 samples the
            // middle.
            return TerrainData.GetInterpolatedNormal(detail.posX * scalar.x, detail.posZ * scalar.z);
        }

        protected override DetailJobHolder ConstructDetailJobHolder(
                    DetailPrototype proto,
                    DetailInstanceTransform[] details,
                    NativeArray<DetailInstanceTransform> detailArray,
                    NativeList<Matrix4x4> mtxs,
                    Bounds bounds,
                    CellSystem.CellLoader loader,
                    RenderParams rp,
                    DrawOptions detailO,
                    GameObject prototype,
                    float alignment = 0)
        {
            var ret = base.ConstructDetailJobHolder(proto, details, detailArray, mtxs, bounds, loader, rp, detailO, prototype, alignment);
            if (ret.proto == null)
            {
                // Only Grass and GrassBillboard layers get the fallback; other render modes keep a
                // null prototype.
                if (proto.renderMode == DetailRenderMode.Grass || proto.renderMode == DetailRenderMode.GrassBillboard)
                {
                    ret.proto = Fallback_Grass;
                    // Every grass layer shares the one quad, but each gets its own prototype
                    // texture through the property block.
                    ret.renderParams.matProps.SetTexture("_MainTex", proto.prototypeTexture);
                }
            }
            return ret;
        }
    }
}
