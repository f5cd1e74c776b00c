using System.Collections.Generic;
using DraroTia.MicroSplat;
using UnityEngine;

namespace DraroTia.FoliageRendering
{
	/// <summary>
	/// What a terrain supplies to the property blocks of its foliage materials.
	/// </summary>
	[System.Serializable]
	public class MaterialOptions
	{
		public TerrainFoliageProvider.AlbedoGenerationRes albedoMapGeneration = TerrainFoliageProvider.AlbedoGenerationRes.None;
		public bool supplyHeightmaps;
		public bool supplyNormalmaps;
		public List<ExtraTextureOption> extraTextureOptions = new List<ExtraTextureOption>();
		public TerrainExtraDataConfig extraDataOptions;

		/// <summary>
		/// For each extra texture option with this config, the texture found on the neighbor is set under property.
		/// </summary>
		public void SetNeighborProperty(Terrain neighbor, TerrainNeighborPropertyConfig config, MaterialPropertyBlock mpb, string property)
		{
			foreach (var option in extraTextureOptions)
			{
				if (option.config != config)
					continue;
				var tex = option.FindExtraTexture(neighbor);
				if (tex != null)
				{
					mpb.SetTexture(property, tex);
				}
			}
		}
	}
}
