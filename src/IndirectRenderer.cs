/*
 * Draws what the providers register. Register copies each draw's matrices (times its offset) and
 * the culling values of its draw options, so callers may release their lists at once. Every
 * LateUpdate the camera data is refreshed, then for each registered camera the instances are culled
 * by distance, world Y clip, frustum and LOD level, split by shadow distance, and submitted as
 * instanced draws for that camera. Cameras whose calibration asks for it render with inverted
 * culling. The late execution order runs this after the providers have registered for the frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DraroTia.FoliageRendering
{
	[ExecuteAlways]
	[DefaultExecutionOrder(1000)]
	[HelpURL("https://assets.example/category/assets/")]
	public class IndirectRenderer : MonoBehaviour
	{
		/// <summary>
		/// Set by OnEnable and cleared by OnDisable of the same component; hasInstance reads it
		/// without creating anything, so callers that only unregister do not spawn a renderer.
		/// </summary>
		private static IndirectRenderer _instance;
		public static bool hasInstance {
			get { return _instance != null; }
		}
		/// <summary>
		/// Finds an existing renderer in the scene, or else creates a new object with one, so
		/// Register always has a target.
		/// </summary>
		public static IndirectRenderer instance {
			get {
				if (_instance == null) {
					_instance = GameObject.FindFirstObjectByType<IndirectRenderer>();
					if (_instance == null) {
						_instance = new GameObject("Indirect Renderer").AddComponent<IndirectRenderer>();
					}
				}
				return _instance;
			}
		}

		public static bool CheckDistance = true;

		/// <summary>
		/// Kept in step with _cameras: index i in both refers to the same camera, which
		/// RegisterCamera and RemoveCameraAt keep by adding and removing at matching positions.
		/// </summary>
		public CameraData CameraData = new CameraData();

		/// <summary>
		/// A snapshot taken at Register time; later changes to a Draw's options reach the culling
		/// only when the draw is registered again.
		/// </summary>
		private class RegisteredDraw
		{
			public Draw draw;
			public Matrix4x4[] matrices;
			public float maxDistance;
			public float shadowDistance;
			public bool useWorldYClip;
			public float worldYClipHeight;
			public Vector3 meshCenter;
			public float meshRadius;
		}

		private List<IndirectCamera> _cameras = new List<IndirectCamera>();
		private Dictionary<string, List<RegisteredDraw>> _draws = new Dictionary<string, List<RegisteredDraw>>();
		private Camera _invertedCamera;
		private bool _priorInvertCulling;

		void OnEnable()
		{
			_instance = this;
			Camera.onPreRender += OnPreRenderCamera;
			Camera.onPostRender += OnPostRenderCamera;
			foreach (IndirectCamera cam in GameObject.FindObjectsByType<IndirectCamera>(FindObjectsSortMode.None))
			{
				if (cam.isActiveAndEnabled) {
					RegisterCamera(cam);
				}
			}
		}

		void OnDisable()
		{
			Camera.onPreRender -= OnPreRenderCamera;
			Camera.onPostRender -= OnPostRenderCamera;
			// Registered draws are dropped, so providers have to register again after the renderer
			// is re-enabled.
			_draws.Clear();
			_cameras.Clear();
			CameraData.Clear();
			if (_instance == this) {
				_instance = null;
			}
		}

		public void RegisterCamera(IndirectCamera camera)
		{
			if (!_cameras.Contains(camera)) {
				_cameras.Add(camera);
				CameraData.Add(camera);
			}
		}

		public void UnregisterCamera(IndirectCamera camera)
		{
			RemoveCameraAt(_cameras.IndexOf(camera));
		}

		public void UnregisterCamera(Camera camera)
		{
			RemoveCameraAt(IndexOf(camera));
		}

		private int IndexOf(Camera camera)
		{
			return _cameras.FindIndex(c => c != null && c.Camera == camera);
		}

		private void RemoveCameraAt(int index)
		{
			// IndexOf gives -1 for an unknown camera, which is ignored here.
			if (index >= 0) {
				_cameras.RemoveAt(index);
				CameraData.Remove(index);
			}
		}

		public bool IsRegistered(string id)
		{
			return _draws.ContainsKey(id);
		}

		public void Unregister(string id)
		{
			_draws.Remove(id);
		}

		public void Register(string id, List<Draw> draws)
		{
			var registered = new List<RegisteredDraw>(draws.Count);
			foreach (Draw d in draws)
			{
				var matrices = new Matrix4x4[d.matrices.Length];
				for (int i = 0; i < matrices.Length; i++)
				{
					// The offset is applied on the left, in world space: an offset translating by
					// (0, 5, 0) lifts every instance 5 units.
					matrices[i] = d.offset * d.matrices[i];
				}

				Bounds meshBounds = new Bounds();
				// The first mesh seeds the box so the default empty box at the origin is not
				// merged in; a draw with no meshes keeps centre zero and radius zero.
				bool first = true;
				foreach (Draw.Level level in d.levels)
				{
					foreach (DrawMesh dm in level.meshes)
					{
						if (first) {
							meshBounds = dm.mesh.bounds;
							first = false;
						}
						meshBounds.Encapsulate(dm.mesh.bounds);
					}
				}

				// maxDistance comes from maxDistanceWorking, which providers set before drawing;
				// the mesh box becomes a bounding sphere, so extents (1, 2, 2) give radius 3.
				registered.Add(new RegisteredDraw()
				{
					draw = d,
					matrices = matrices,
					maxDistance = d.drawOptions.maxDistanceWorking,
					shadowDistance = d.drawOptions.shadowDistance,
					useWorldYClip = d.drawOptions.useWorldYClip,
					worldYClipHeight = d.drawOptions.worldYClipHeight,
					meshCenter = meshBounds.center,
					meshRadius = meshBounds.extents.magnitude
				});
			}
			// Replaces any list already under this id rather than adding to it.
			_draws[id] = registered;
		}

		public bool BoundsInDrawDistance(Bounds b, Vector3 position, float distance)
		{
			// Zero-size bounds fall back to the distance from each camera to position; otherwise
			// the distance to the box is used, zero when the camera is inside. One camera in range
			// is enough.
			bool hasSize = b.size != Vector3.zero;
			for (int i = 0; i < CameraData.Count; i++)
			{
				Vector3 cam = CameraData.position[i];
				float d = hasSize ? Mathf.Sqrt(b.SqrDistance(cam)) : Vector3.Distance(cam, position);
				if (d <= distance) {
					return true;
				}
			}
			return false;
		}

		void LateUpdate()
		{
			// All camera data is refreshed before any culling; null entries stay in the list so
			// indices still match CameraData.
			for (int i = 0; i < _cameras.Count; i++)
			{
				if (_cameras[i] != null) {
					CameraData.Refresh(_cameras[i].Camera, i, _cameras[i]);
				}
			}

			for (int i = 0; i < _cameras.Count; i++)
			{
				if (_cameras[i] == null) {
					continue;
				}
				foreach (List<RegisteredDraw> list in _draws.Values)
				{
					foreach (RegisteredDraw rd in list)
					{
						CullAndSubmit(rd, i, _cameras[i].Camera);
					}
				}
			}
		}

		private static bool InFrustum(Vector4[] planes, Vector3 center, float radius)
		{
			foreach (Vector4 p in planes)
			{
				// Drops the sphere only when it lies wholly on the negative side of a plane, its
				// signed distance below -radius, which assumes normalized planes facing inward.
				if (p.x * center.x + p.y * center.y + p.z * center.z + p.w < -radius) {
					return false;
				}
			}
			return true;
		}

		private void CullAndSubmit(RegisteredDraw rd, int i, Camera camera)
		{
			Vector3 cameraPosition = CameraData.position[i];
			float fovTangent = CameraData.fov[i];
			Vector4 calibration = CameraData.calibration[i];
			bool skipShadows = CameraData.GetCalibrationShadowSkipForIndex(i);
			float lodBias = QualitySettings.lodBias + calibration.z;
			Vector4[] planes = {
				CameraData.frustumPlane0[i], CameraData.frustumPlane1[i], CameraData.frustumPlane2[i],
				CameraData.frustumPlane3[i], CameraData.frustumPlane4[i], CameraData.frustumPlane5[i]
			};
			int levelCount = rd.draw.levels.Count;
			// One list per LOD level, for instances without (0) and with (1) shadows.
			var kept = new List<Matrix4x4>[levelCount, 2];

			foreach (Matrix4x4 m in rd.matrices)
			{
				Vector3 position = m.GetPosition();
				float distance = Vector3.Distance(position, cameraPosition);
				if (distance > rd.maxDistance) {
					continue;
				}
				if (rd.useWorldYClip && position.y < rd.worldYClipHeight) {
					continue;
				}
				// The longest basis column is the largest axis scale; a scale of (1, 3, 2) gives
				// 3, so the sphere stays big enough on every axis.
				float scale = Mathf.Max(Mathf.Max(((Vector3)m.GetColumn(0)).magnitude, ((Vector3)m.GetColumn(1)).magnitude), ((Vector3)m.GetColumn(2)).magnitude);
				if (!InFrustum(planes, m.MultiplyPoint(rd.meshCenter), rd.meshRadius * scale)) {
					continue;
				}
				// Screen height of the LOD size: lodSize 4, scale 1, distance 20 and fovTangent
				// 0.5 give 4 / 20 = 0.2.
				float relativeHeight = rd.draw.lodSize * scale / (2f * distance * fovTangent);
				int level = -1;
				// Takes the first level whose threshold divided by lodBias the instance reaches;
				// with thresholds 0.5 and 0.1 and lodBias 1, a height of 0.2 picks level 1, and
				// below 0.1 the instance is culled.
				for (int l = 0; l < levelCount && level < 0; l++)
				{
					if (relativeHeight >= rd.draw.levels[l].screenRelativeTransitionHeight / lodBias) {
						level = l;
					}
				}
				if (level < 0) {
					continue;
				}
				// Shadows are kept only within the shadow distance scaled by calibration.y, and
				// only when the camera does not skip them.
				int shadow = !skipShadows && distance <= rd.shadowDistance * calibration.y ? 1 : 0;
				if (kept[level, shadow] == null) {
					kept[level, shadow] = new List<Matrix4x4>();
				}
				kept[level, shadow].Add(m);
			}

			for (int level = 0; level < levelCount; level++)
			{
				for (int shadow = 0; shadow < 2; shadow++)
				{
					if (kept[level, shadow] == null) {
						continue;
					}
					Matrix4x4[] instances = kept[level, shadow].ToArray();
					foreach (DrawMesh dm in rd.draw.levels[level].meshes)
					{
						// a shadow-only mesh without its shadow has nothing to draw
						if (shadow == 0 && dm.renderParams.shadowCastingMode == ShadowCastingMode.ShadowsOnly) {
							continue;
						}
						for (int sub = 0; sub < dm.mesh.subMeshCount; sub++)
						{
							RenderParams rp = dm.renderParams;
							rp.camera = camera;
							// Submeshes past the material count reuse the last material; no
							// materials gives null.
							rp.material = dm.materials.Length > 0 ? dm.materials[Mathf.Min(sub, dm.materials.Length - 1)] : null;
							if (shadow == 0) {
								// Instances outside the shadow range still draw, but cast no
								// shadow.
								rp.shadowCastingMode = ShadowCastingMode.Off;
							}
							Graphics.RenderMeshInstanced(rp, dm.mesh, sub, instances);
						}
					}
				}
			}
		}

		/// <summary>
		/// The prior GL.invertCulling is saved and restored in OnPostRenderCamera; only one
		/// inverted camera is tracked at a time.
		/// </summary>
		private void OnPreRenderCamera(Camera camera)
		{
			int index = IndexOf(camera);
			if (index >= 0 && CameraData.GetCalibrationInversionForIndex(index)) {
				_priorInvertCulling = GL.invertCulling;
				_invertedCamera = camera;
				GL.invertCulling = true;
			}
		}

		private void OnPostRenderCamera(Camera camera)
		{
			if (_invertedCamera == camera && camera != null) {
				GL.invertCulling = _priorInvertCulling;
				_invertedCamera = null;
			}
		}
	}
}
