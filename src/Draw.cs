/*
 * One prefab's instances for the renderer: the matrices, the render params and draw options they
 * use, and the prefab's meshes per LOD level. A prefab with an LODGroup gives one level per LOD,
 * each with its renderers that have a MeshFilter; a prefab without one gives a single level with
 * every MeshFilter and Renderer it holds. The matrices list is kept, not copied.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace DraroTia.FoliageRendering
{
	public class Draw
	{
		public class Level
		{
			public float screenRelativeTransitionHeight;
			public List<DrawMesh> meshes = new List<DrawMesh>();
		}

		public GameObject prefab;
		public NativeList<Matrix4x4> matrices;
		public RenderParams defaultParams;
		public DrawOptions drawOptions;
		public Bounds bounds;
		public Matrix4x4 offset;
		public List<Level> levels = new List<Level>();
		public float lodSize = 1;

		public static void AddToDrawList(GameObject prefab, List<Draw> list, NativeList<Matrix4x4> matrices, RenderParams rp,
			Bounds bounds, DrawOptions options, Matrix4x4 offset, bool renderParamsSet = false)
		{
			var draw = new Draw()
			{
				prefab = prefab,
				matrices = matrices,
				defaultParams = rp,
				drawOptions = options,
				bounds = bounds,
				offset = offset
			};

			int meshCount = 0;
			LODGroup lodGroup = prefab.GetComponent<LODGroup>();
			if (lodGroup != null) {
				draw.lodSize = lodGroup.size;
				foreach (LOD lod in lodGroup.GetLODs())
				{
					var level = new Level() { screenRelativeTransitionHeight = lod.screenRelativeTransitionHeight };
					foreach (Renderer r in lod.renderers)
					{
						MeshFilter mf = r != null ? r.GetComponent<MeshFilter>() : null;
						if (mf != null && mf.sharedMesh != null) {
							level.meshes.Add(new DrawMesh(mf, r, r.sharedMaterials, bounds, rp));
						}
					}
					meshCount += level.meshes.Count;
					draw.levels.Add(level);
				}
			}
			else {
				var level = new Level();
				foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>())
				{
					Renderer r = mf.GetComponent<Renderer>();
					if (r != null && mf.sharedMesh != null) {
						level.meshes.Add(new DrawMesh(mf, r, r.sharedMaterials, bounds, rp));
					}
				}
				meshCount = level.meshes.Count;
				draw.levels.Add(level);
			}

			if (meshCount > 0) {
				list.Add(draw);
			}
		}

		public void Dispose()
		{
			if (matrices.IsCreated) {
				matrices.Dispose();
			}
		}
	}
}
