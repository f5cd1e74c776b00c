/*
 * Supplies a terrain's trees to the indirect renderer as a tree-type draw provider. It finds the
 * Terrain on the same GameObject on first use and caches its TerrainData and bounds alongside it.
 * Size, position, bounds, prototypes and instances are all read from that terrain, and drawing is
 * refused while the terrain or its data is missing. When the terrain reports heightmap, tree, hole
 * or flush changes, the cached instance array is dropped and a refresh is requested, so the next
 * read picks up current placements.
 */
using Unity.Mathematics;
using UnityEngine;
using Unity.Collections;
using UnityEngine.Rendering.HighDefinition;

namespace DraroTia.FoliageRendering {
	[AddComponentMenu("Foliage Renderer/Providers/Terrain Tree Provider")]
	[DefaultExecutionOrder(100)]
	public class TerrainTreeProvider : IndirectTreeProvider, ITerrainProvider {

		private Terrain _terrain;
		private TerrainData _terrainData;

		public override DrawType DrawType
		{
			get
			{
				return DrawType.Tree;
			}
		}

		public virtual Terrain Terrain {
			get {
				// Lazy lookup: the first read with no terrain assigned fetches the component and
				// fills the data and bounds caches, so later reads skip GetComponent.
				if(_terrain == null) {
					_terrain = GetComponent<Terrain>();
					if(_terrain != null) {
						_terrainData = _terrain.terrainData;
						_bounds = BoundsForTerrain(_terrain);
					}
				}
				return _terrain;
			}
			set {
				// Only a different terrain resets the caches, its instances included; assigning
				// the same one again keeps them.
				if(_terrain != value) {
					_terrain = value;
					_terrainData = value != null ? value.terrainData : null;
					_bounds = BoundsForTerrain(_terrain);
					_cachedInstanceArray = null;
				}
			}
		}

		public virtual TerrainData TerrainData {
			get {
				if(_terrainData == null && Terrain != null) {
					_terrainData = Terrain.terrainData;
				}
				return _terrainData;
			}
		}

		protected override void OnEnable() {
			if(Terrain == null) {
				Terrain = GetComponent<Terrain>();
			}
			base.OnEnable();
		}

		// Terrain changed callback... refresh when we need to update
		public void OnTerrainChanged(TerrainChangedFlags flags) {
			if(TerrainChangedFlagsIsRelevant(flags)) {
				// Clearing the cache first makes TreeInstanceArray reread the terrain during the
				// refresh instead of returning the old placements.
				_cachedInstanceArray = null;
				Refresh(false);
			}
		}

		public bool TerrainChangedFlagsIsRelevant(TerrainChangedFlags flags) {
			if(flags.HasFlag(TerrainChangedFlags.Heightmap) ||
				flags.HasFlag(TerrainChangedFlags.TreeInstances) ||
				flags.HasFlag(TerrainChangedFlags.FlushEverythingImmediately) ||
				flags.HasFlag(TerrainChangedFlags.Holes)) {
				return true;
			}
			return false;
		}

		public override Bounds Bounds
		{
			get
			{
				// Bounds are rebuilt whenever the cached value differs from the terrain data's
				// bounds, so changes there are picked up on the next read.
				if(Terrain != null && _bounds != Terrain.terrainData.bounds) {
					_bounds = BoundsForTerrain(Terrain);
				}
				return _bounds;
			}
		}

		public override Vector3 Position
		{
			get {
				if(Terrain != null) {
					return Terrain.transform.position;
				}
				return transform.position;
			}
		}

		protected override float3 Size {
			get {
				if(Terrain != null) {
					return TerrainData.size;
				}
				return base.Size;
			}
		}

		protected override bool ShouldDraw
		{
			get
			{
				if(base.ShouldDraw == true) {
					if(Terrain != null && TerrainData != null) {
						return true;
					}
				}
				return false;
			}
		}

		protected override float MaxDistance
		{
			get {
				return IndirectDrawManager.instance.FindMaxDrawDistance(DrawType.Tree, Terrain);
			}
		}

		protected override Terrain DrawOptionsTerrain {
			get
			{
				return Terrain;
			}
		}

		public override TreePrototype[] TreePrototypeArray
		{
			get
			{
				if(Terrain == null || TerrainData == null) {
					return null;
				}
				return TerrainData.treePrototypes;
			}
		}

		protected override TreeInstance[] TreeInstanceArray {
			get {
				// Stays cached until OnTerrainChanged clears it after a relevant change, or another
				// terrain is assigned.
				if (_cachedInstanceArray != null) {
					return _cachedInstanceArray;
				}
				_cachedInstanceArray = Terrain.terrainData.treeInstances;
				return _cachedInstanceArray;
			}
		}
	}
}
