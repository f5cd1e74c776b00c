using UnityEngine;

namespace DraroTia.FoliageRendering
{
	/// <summary>
	/// The shader property names under which one kind of terrain data is supplied: a flag that it is
	/// active, the basic name, and one name for the terrain and each of its neighbors.
	/// </summary>
	[CreateAssetMenu(fileName = "NeighborPropertyConfig", menuName = "FoliageRenderer/Terrain Neighbor Property Config")]
	public class TerrainNeighborPropertyConfig : ScriptableObject, ITerrainNeighborPropertyMap
	{
		[SerializeField] string activeProperty;
		[SerializeField] string basic;
		[SerializeField] string propertyC;
		[SerializeField] string propertyL;
		[SerializeField] string propertyR;
		[SerializeField] string propertyU;
		[SerializeField] string propertyUL;
		[SerializeField] string propertyUR;
		[SerializeField] string propertyB;
		[SerializeField] string propertyBL;
		[SerializeField] string propertyBR;

		public string ActiveProperty { get{return activeProperty;} }
		public string Basic { get{return basic;} }
		public string PropertyC { get{return propertyC;} }
		public string PropertyL { get{return propertyL;} }
		public string PropertyR { get{return propertyR;} }
		public string PropertyU { get{return propertyU;} }
		public string PropertyUL { get{return propertyUL;} }
		public string PropertyUR { get{return propertyUR;} }
		public string PropertyB { get{return propertyB;} }
		public string PropertyBL { get{return propertyBL;} }
		public string PropertyBR { get{return propertyBR;} }
	}
}
