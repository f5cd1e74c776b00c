/*
 * Writes per-terrain values into a MaterialPropertyBlock for instancing materials: terrain size,
 * height scale, world position and Y position. Each value has its own export mode and its own set
 * of property IDs. Basic writes the terrain's own value, while UseNeighbors writes it as the
 * center plus up to eight neighbors found through Terrain's neighbor links. Each exported value
 * also sets that set's active property to 1, so shaders can tell it was provided. The four value
 * blocks run independently in one call.
 */
using DraroTia.FoliageRendering;
using UnityEngine.Experimental.GlobalIllumination;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine;

namespace DraroTia.FoliageRendering
{
	/// <summary>
	/// The base terrain 'extra data' config, which is used for some of the special *instancing* materials which read
	/// per-terrain data: terrain size, terrain height, terrain position and terrain Y offset, optionally including
	/// the neighboring terrains.
	/// </summary>
	[CreateAssetMenu(fileName = "ExtraDataConfig", menuName = "FoliageRenderer/Terrain Extra Data Config")]
	public class TerrainExtraDataConfig : ScriptableObject, ITerrainDataMap, ITerrainMaterialPropertyBlockProcessor
	{
		/// <summary>
		/// Export modes and property-ID configs come in pairs, and a null config skips that value
		/// whatever its mode.
		/// </summary>
		[SerializeField]
		PropertyMode exportTerrainSize;

		[SerializeField]
		TerrainNeighborPropertyConfig terrainSize = null;

		public PropertyMode ExportTerrainSize { get{return exportTerrainSize;} }
		public ITerrainNeighborPropertyMap TerrainSize { get{return terrainSize;} }

		[SerializeField]
		PropertyMode exportTerrainHeight;

		[SerializeField]
		TerrainNeighborPropertyConfig terrainHeight = null;

		public PropertyMode ExportTerrainHeight { get{return exportTerrainHeight;} }
		public ITerrainNeighborPropertyMap TerrainHeight { get{return terrainHeight;} }

		[SerializeField]
		PropertyMode exportTerrainPosition;

		[SerializeField]
		TerrainNeighborPropertyConfig terrainPosition = null;

		public PropertyMode ExportTerrainPosition { get{return exportTerrainPosition;} }
		public ITerrainNeighborPropertyMap TerrainPosition { get{return terrainPosition;} }

		[SerializeField]
		PropertyMode exportTerrainYOffset;

		[SerializeField]
		TerrainNeighborPropertyConfig terrainYOffset = null;

		public PropertyMode ExportTerrainYOffset { get{return exportTerrainYOffset;} }
		public ITerrainNeighborPropertyMap TerrainYOffset { get{return terrainYOffset;} }

		/// <summary>
		/// The diagonal flags gate only the four corner neighbors; edge neighbors are written
		/// whenever they exist. Properties for a missing neighbor are not written, so a block
		/// reused across terrains keeps whatever those slots held before.
		/// </summary>
		public void ProcessConfigForMaterialPropertyBlock(MaterialPropertyBlock block, Terrain terrain, 
			bool diagonalUpLeft = true, 
			bool diagonalUpRight = true, 
			bool diagonalDownLeft = true, 
			bool diagonalDownRight = true)
		{
			// Any mode other than Basic or UseNeighbors writes nothing, not even the active flag.
			if(terrainSize != null)
			{
				if(ExportTerrainSize == PropertyMode.Basic)
				{
					block.SetFloat(terrainSize.ActiveProperty, 1);
					// terrainData.size is the terrain's width, height and length in world units;
					// as a Vector3 passed to SetVector, its w component becomes 0.
					block.SetVector(terrainSize.Basic, terrain.terrainData.size);
				}
				else if(ExportTerrainSize == PropertyMode.UseNeighbors)
				{
					block.SetFloat(terrainSize.ActiveProperty, 1);
					block.SetVector(terrainSize.PropertyC, terrain.terrainData.size);

					// Left and right neighbors share the center's row, so no diagonal flag gates
					// them.
					if(terrain.leftNeighbor != null)
						block.SetVector(terrainSize.PropertyL, terrain.leftNeighbor.terrainData.size);
					if(terrain.rightNeighbor != null)
						block.SetVector(terrainSize.PropertyR, terrain.rightNeighbor.terrainData.size);

					// Diagonals are reached only through the top and bottom neighbors, so a corner
					// terrain is skipped when the top or bottom link is absent, even if the corner
					// terrain itself exists.
					var tn = terrain.topNeighbor;
					if(tn != null)
					{
						block.SetVector(terrainSize.PropertyU, tn.terrainData.size);
						if(diagonalUpLeft && tn.leftNeighbor != null)
							block.SetVector(terrainSize.PropertyUL, tn.leftNeighbor.terrainData.size);
						if(diagonalUpRight && tn.rightNeighbor != null)
							block.SetVector(terrainSize.PropertyUR, tn.rightNeighbor.terrainData.size);
					}

					var bn = terrain.bottomNeighbor;
					if(bn != null)
					{
						block.SetVector(terrainSize.PropertyB, bn.terrainData.size);
						if(diagonalDownLeft && bn.leftNeighbor != null)
							block.SetVector(terrainSize.PropertyBL, bn.leftNeighbor.terrainData.size);
						if(diagonalDownRight && bn.rightNeighbor != null)
							block.SetVector(terrainSize.PropertyBR, bn.rightNeighbor.terrainData.size);
					}
				}
			}

			// The height block follows the same pattern as size, but with float properties instead
			// of vectors.
			if(terrainHeight != null)
			{
				if(ExportTerrainHeight == PropertyMode.Basic)
				{
					block.SetFloat(terrainHeight.ActiveProperty, 1);
					// heightmapScale.y is the vertical scale applied to heightmap samples.
					block.SetFloat(terrainHeight.Basic, terrain.terrainData.heightmapScale.y);
				}
				else if(ExportTerrainHeight == PropertyMode.UseNeighbors)
				{
					block.SetFloat(terrainHeight.ActiveProperty, 1);
					block.SetFloat(terrainHeight.PropertyC, terrain.terrainData.heightmapScale.y);
					if(terrain.leftNeighbor != null)
						block.SetFloat(terrainHeight.PropertyL, terrain.leftNeighbor.terrainData.heightmapScale.y);
					if(terrain.rightNeighbor != null)
						block.SetFloat(terrainHeight.PropertyR, terrain.rightNeighbor.terrainData.heightmapScale.y);

					var tn = terrain.topNeighbor;
					if(tn != null)
					{
						block.SetFloat(terrainHeight.PropertyU, tn.terrainData.heightmapScale.y);
						if(diagonalUpLeft && tn.leftNeighbor != null)
							block.SetFloat(terrainHeight.PropertyUL, tn.leftNeighbor.terrainData.heightmapScale.y);
						if(diagonalUpRight && tn.rightNeighbor != null)
							block.SetFloat(terrainHeight.PropertyUR, tn.rightNeighbor.terrainData.heightmapScale.y);
					}

					var bn = terrain.bottomNeighbor;
					if(bn != null)
					{
						block.SetFloat(terrainHeight.PropertyB, bn.terrainData.heightmapScale.y);
						if(diagonalDownLeft && bn.leftNeighbor != null)
							block.SetFloat(terrainHeight.PropertyBL, bn.leftNeighbor.terrainData.heightmapScale.y);
						if(diagonalDownRight && bn.rightNeighbor != null)
							block.SetFloat(terrainHeight.PropertyBR, bn.rightNeighbor.terrainData.heightmapScale.y);
					}
				}
			}

			// The position block reads each neighbor's transform rather than its terrain data.
			if(terrainPosition != null)
			{
				if(ExportTerrainPosition == PropertyMode.Basic)
				{
					block.SetFloat(terrainPosition.ActiveProperty, 1);
					// Writes the terrain transform's world position.
					block.SetVector(terrainPosition.Basic, terrain.transform.position);
				}
				else if(ExportTerrainPosition == PropertyMode.UseNeighbors)
				{
					block.SetFloat(terrainPosition.ActiveProperty, 1);
					block.SetVector(terrainPosition.PropertyC, terrain.transform.position);
					if(terrain.leftNeighbor != null)
						block.SetVector(terrainPosition.PropertyL, terrain.leftNeighbor.transform.position);
					if(terrain.rightNeighbor != null)
						block.SetVector(terrainPosition.PropertyR, terrain.rightNeighbor.transform.position);

					var tn = terrain.topNeighbor;
					if(tn != null)
					{
						block.SetVector(terrainPosition.PropertyU, tn.transform.position);
						if(diagonalUpLeft && tn.leftNeighbor != null)
							block.SetVector(terrainPosition.PropertyUL, tn.leftNeighbor.transform.position);
						if(diagonalUpRight && tn.rightNeighbor != null)
							block.SetVector(terrainPosition.PropertyUR, tn.rightNeighbor.transform.position);
					}

					var bn = terrain.bottomNeighbor;
					if(bn != null)
					{
						block.SetVector(terrainPosition.PropertyB, bn.transform.position);
						if(diagonalDownLeft && bn.leftNeighbor != null)
							block.SetVector(terrainPosition.PropertyBL, bn.leftNeighbor.transform.position);
						if(diagonalDownRight && bn.rightNeighbor != null)
							block.SetVector(terrainPosition.PropertyBR, bn.rightNeighbor.transform.position);
					}
				}
			}

			if(terrainYOffset != null)
			{
				if(ExportTerrainYOffset == PropertyMode.Basic)
				{
					block.SetFloat(terrainYOffset.ActiveProperty, 1);
					// The Y offset is only the y component of the transform position, sent as a
					// float so shaders need not unpack a vector.
					block.SetFloat(terrainYOffset.Basic, terrain.transform.position.y);
				}
				else if(ExportTerrainYOffset == PropertyMode.UseNeighbors)
				{
					block.SetFloat(terrainYOffset.ActiveProperty, 1);
					block.SetFloat(terrainYOffset.PropertyC, terrain.transform.position.y);
					if(terrain.leftNeighbor != null)
						block.SetFloat(terrainYOffset.PropertyL, terrain.leftNeighbor.transform.position.y);
					if(terrain.rightNeighbor != null)
						block.SetFloat(terrainYOffset.PropertyR, terrain.rightNeighbor.transform.position.y);

					var tn = terrain.topNeighbor;
					if(tn != null)
					{
						block.SetFloat(terrainYOffset.PropertyU, tn.transform.position.y);
						if(diagonalUpLeft && tn.leftNeighbor != null)
							block.SetFloat(terrainYOffset.PropertyUL, tn.leftNeighbor.transform.position.y);
						if(diagonalUpRight && tn.rightNeighbor != null)
							block.SetFloat(terrainYOffset.PropertyUR, tn.rightNeighbor.transform.position.y);
					}

					var bn = terrain.bottomNeighbor;
					if(bn != null)
					{
						block.SetFloat(terrainYOffset.PropertyB, bn.transform.position.y);
						if(diagonalDownLeft && bn.leftNeighbor != null)
							block.SetFloat(terrainYOffset.PropertyBL, bn.leftNeighbor.transform.position.y);
						if(diagonalDownRight && bn.rightNeighbor != null)
							block.SetFloat(terrainYOffset.PropertyBR, bn.rightNeighbor.transform.position.y);
					}
				}
			}
		}
	}
}
