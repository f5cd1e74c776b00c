/*
 * Declares the contracts and option enums the foliage rendering code shares, with no
 * implementations here. Providers can be enabled and refreshed, and a terrain provider adds a
 * terrain, its data and two methods that take TerrainChangedFlags. Other interfaces expose detail
 * or tree prototype arrays, or pair a PropertyMode with a property name map for terrain size,
 * height, position and Y offset. A processor fills a MaterialPropertyBlock for a terrain,
 * optionally flagged with diagonals.
 */
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.SceneManagement;
using static UnityEngine.Mathf;

namespace DraroTia.FoliageRendering
{
	public interface IProvider
	{
		bool Enabled { get; set; }
		void Refresh(bool forceImmediate);
	}
	public interface IDetailProvider
	{
		DetailPrototype[] DetailPrototypeArray { get; }
	}
	public interface ITreeProvider
	{
		TreePrototype[] TreePrototypeArray { get; }
	}
	public interface ITerrainDataMap
	{
		/// <summary>
		/// Each PropertyMode export setting is followed by the neighbor property map it belongs to.
		/// </summary>
		PropertyMode ExportTerrainSize { get; }
		ITerrainNeighborPropertyMap TerrainSize { get; }
		PropertyMode ExportTerrainHeight { get; }
		ITerrainNeighborPropertyMap TerrainHeight { get; }
		PropertyMode ExportTerrainPosition { get; }
		ITerrainNeighborPropertyMap TerrainPosition { get; }
		PropertyMode ExportTerrainYOffset { get; }
		ITerrainNeighborPropertyMap TerrainYOffset { get; }
	}

	public interface ITerrainMaterialPropertyBlockProcessor
	{
		/// <summary>
		/// The four diagonal flags default to false, so a caller may pass just the block and the
		/// terrain.
		/// </summary>
		void ProcessConfigForMaterialPropertyBlock(MaterialPropertyBlock block,
												   Terrain terrain,
												   bool diagonalUpLeft = false,
												   bool diagonalUpRight = false,
												   bool diagonalDownLeft = false,
												   bool diagonalDownRight = false);
	}

	public interface ITerrainProvider : IProvider
	{
		Terrain Terrain { get; set; }
		TerrainData TerrainData { get; }
		bool TerrainChangedFlagsIsRelevant(TerrainChangedFlags flags);
		void OnTerrainChanged(TerrainChangedFlags flags);
	}

	public interface ITerrainNeighborPropertyMap
	{
		/// <summary>
		/// All members are plain string names: Basic, ActiveProperty and one per suffix.
		/// </summary>
		string ActiveProperty { get; }
		string Basic { get; }
		string PropertyC { get; }
		string PropertyL { get; }
		string PropertyR { get; }
		string PropertyU { get; }
		string PropertyUL { get; }
		string PropertyUR { get; }
		string PropertyB { get; }
		string PropertyBL { get; }
		string PropertyBR { get; }
	}

	/// <summary>
	/// Describes supported caching modes
	/// </summary>
	public enum CachingMode
	{
		/// <summary>
		/// AtLoad is the first member, so it is the value of an unset CachingMode field.
		/// </summary>
		AtLoad,
		Streaming
	}

	/// <summary>
	/// Describes supported update timings
	/// </summary>
	public enum UpdateTiming
	{
		/// <summary>
		/// Disabled is listed first and is therefore the default UpdateTiming.
		/// </summary>
		Disabled,
		Update,
		LateUpdate,
		FixedUpdate
	}

	/// <summary>
	/// Describes supported curve locking modes
	/// </summary>
	public enum Lock
	{
		/// <summary>
		/// None is the default value of an unset Lock field.
		/// </summary>
		None, XY, XZ, YZ, XYZ
	}

	/// <summary>
	/// Describes supported prop modes
	/// </summary>
	public enum PropertyMode
	{
		/// <summary>
		/// Disabled is the default of an unset PropertyMode, so an export left unset starts out
		/// disabled.
		/// </summary>
		Disabled,
		Basic,
		UseNeighbors
	}

	/// <summary>
	/// Describes supported draw types
	/// </summary>
	public enum DrawType
	{
		Tree,
		Detail,
		Object
	}
}
