/*
 * Holds the draw and shadow distances and culling settings for one kind of foliage. A distance in
 * Manual mode comes from its own field; otherwise a draw distance comes from the given terrain's
 * tree or detail distance, or from the quality settings when there is no terrain, and a shadow
 * distance from the quality settings. The GetMax methods combine this set with another by taking
 * the larger value.
 */
using UnityEngine;

namespace DraroTia.FoliageRendering
{
	[System.Serializable]
	public class DrawOptions
	{
		public enum DistanceMode { UseQualitySettings, Manual }
		public enum TerrainDistance { Detail, Tree }

		public DistanceMode distanceMode = DistanceMode.UseQualitySettings;
		public float maxDrawDistance;
		public DistanceMode shadowDistanceMode = DistanceMode.UseQualitySettings;
		public float shadowDistance;
		public float density = 1;
		public bool useWorldYClip;
		public float worldYClipHeight;
		public bool overrideMeshToggle;
		public GameObject overrideMesh;
		// The working distance that providers set before drawing.
		public float maxDistanceWorking;

		private float DrawDistance(Terrain terrain, TerrainDistance kind)
		{
			if (distanceMode == DistanceMode.Manual) {
				return maxDrawDistance;
			}
			if (terrain != null) {
				return kind == TerrainDistance.Tree ? terrain.treeDistance : terrain.detailObjectDistance;
			}
			return kind == TerrainDistance.Tree ? QualitySettings.terrainTreeDistance : QualitySettings.terrainDetailDistance;
		}

		private float ShadowDistance()
		{
			return shadowDistanceMode == DistanceMode.Manual ? shadowDistance : QualitySettings.shadowDistance;
		}

		/// <summary>
		/// With other null only this set counts; with manual 50 here and a terrain tree distance of
		/// 100 for other, the result is 100.
		/// </summary>
		public float GetMaxDrawDistance(DrawOptions other, Terrain terrain, TerrainDistance kind)
		{
			float distance = DrawDistance(terrain, kind);
			return other == null ? distance : Mathf.Max(distance, other.DrawDistance(terrain, kind));
		}

		public float GetMaxShadowDistance(DrawOptions other, Terrain terrain)
		{
			return other == null ? ShadowDistance() : Mathf.Max(ShadowDistance(), other.ShadowDistance());
		}
	}
}
