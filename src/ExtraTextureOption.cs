using DraroTia.FoliageRendering;
using UnityEngine;

namespace DraroTia.MicroSplat
{
	/// <summary>
	/// A texture property read from a terrain's or mesh's material and handed on to foliage materials
	/// under the names of its config.
	/// </summary>
	[System.Serializable]
	public class ExtraTextureOption
	{
		public TerrainNeighborPropertyConfig config;
		public string textureProperty;

		private Texture FindInMaterial(Material material)
		{
			if (material == null || string.IsNullOrEmpty(textureProperty) || !material.HasProperty(textureProperty))
				return null;
			return material.GetTexture(textureProperty);
		}

		public Texture FindExtraTexture(Terrain terrain)
		{
			return terrain != null ? FindInMaterial(terrain.materialTemplate) : null;
		}

		public Texture FindExtraTexture(MeshSource source)
		{
			var renderer = source != null ? source.GetComponentInChildren<Renderer>() : null;
			return renderer != null ? FindInMaterial(renderer.sharedMaterial) : null;
		}
	}
}
