/*
 * Collects per-camera culling inputs into parallel lists, where index i in every list describes
 * the same camera: position, tangent of half the field of view, view-projection matrix, packed
 * calibration and the six frustum planes. Add appends one entry to each list, Refresh overwrites
 * an existing index in place, Remove(int) deletes that index from every list and Clear empties
 * them all, so the lists keep the same length. Count reads the position list. The average camera
 * position and a cube around it give one bounds covering all cameras.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace DraroTia.FoliageRendering {

	[System.Serializable]
	public class CameraData
	{
		public int Count => position.Count;

		public List<Vector4> position = new List<Vector4>();
		public List<float> fov = new List<float>();
		public List<Matrix4x4> viewProjection = new List<Matrix4x4>();
		public List<Vector4> calibration = new List<Vector4>();

		public List<Vector4> frustumPlane0 = new List<Vector4>();

		public List<Vector4> frustumPlane1 = new List<Vector4>();

		public List<Vector4> frustumPlane2 = new List<Vector4>();

		public List<Vector4> frustumPlane3 = new List<Vector4>();

		public List<Vector4> frustumPlane4 = new List<Vector4>();

		public List<Vector4> frustumPlane5 = new List<Vector4>();

		/// <summary>
		/// Holds the planes of the camera being added or refreshed; its contents only matter within
		/// that call.
		/// </summary>
		private Plane[] _workingPlanes;

		public CameraData() { }

		/// <summary>
		/// Starts with this camera as entry 0 and default calibration, since no IndirectCamera is
		/// passed.
		/// </summary>
		public CameraData(UnityEngine.Camera camera) { Add(camera, null); }

		public CameraData(IndirectCamera camera) { Add(camera); }

		public Vector3 AverageCameraPosition {
			get {
				var length = position.Count;
				Vector4 xyz = Vector4.zero;
				for(var i = 0; i < length; ++i) {
					xyz = xyz + position[i];
				}
				if (length > 0)
					xyz /= length;
				return new Vector3(xyz.x, xyz.y, xyz.z);
			}
		}

		public Bounds GetBoundsForAllCameras(float distance) {
			var bounds = new Bounds();
			bounds.center = AverageCameraPosition;
			var size = new Vector3(distance, distance, distance);
			// Extents are half-sizes, so a distance of 50 gives a cube 100 units wide on each
			// axis, centred on the average camera position.
			bounds.extents = size;
			return bounds;
		}

		public void Add(IndirectCamera camera) {
			Add(camera.Camera, camera);
		}

		public void Add(UnityEngine.Camera camera, IndirectCamera indirect = null)
		{
			if (camera == null)
			{
				// A null camera adds nothing to any list, which keeps all lists the same length.
				return;
			}
			position.Add(camera.transform.position);
			fov.Add(GetFOV(camera));
			// Projection times world-to-camera gives the matrix that takes world-space points to
			// clip space.
			viewProjection.Add(camera.projectionMatrix * camera.worldToCameraMatrix);
			// A missing IndirectCamera or calibration asset stores the default vector (0, 1, 0,
			// 0).
			calibration.Add(IndirectCameraCalibration.ConvertCalibrationToCameraData(indirect ? indirect.OptionalCalibration : null));

			// Unity returns the planes in left, right, bottom, top, near, far order; each is
			// packed as (normal.x, normal.y, normal.z, distance) into the list for its slot.
			_workingPlanes = GeometryUtility.CalculateFrustumPlanes(camera);
			frustumPlane0.Add(new Vector4(_workingPlanes[0].normal.x, _workingPlanes[0].normal.y, _workingPlanes[0].normal.z, _workingPlanes[0].distance));
			frustumPlane1.Add(new Vector4(_workingPlanes[1].normal.x, _workingPlanes[1].normal.y, _workingPlanes[1].normal.z, _workingPlanes[1].distance));
			frustumPlane2.Add(new Vector4(_workingPlanes[2].normal.x, _workingPlanes[2].normal.y, _workingPlanes[2].normal.z, _workingPlanes[2].distance));
			frustumPlane3.Add(new Vector4(_workingPlanes[3].normal.x, _workingPlanes[3].normal.y, _workingPlanes[3].normal.z, _workingPlanes[3].distance));
			frustumPlane4.Add(new Vector4(_workingPlanes[4].normal.x, _workingPlanes[4].normal.y, _workingPlanes[4].normal.z, _workingPlanes[4].distance));
			frustumPlane5.Add(new Vector4(_workingPlanes[5].normal.x, _workingPlanes[5].normal.y, _workingPlanes[5].normal.z, _workingPlanes[5].distance));
		}

		public void Refresh(UnityEngine.Camera camera, int index, IndirectCamera indirect = null)
		{
			if(camera == null)
			{
				return;
			}
			// Out-of-range indices are ignored, so Refresh never grows the lists; new cameras must
			// go through Add.
			if (index >= Count || index < 0)
			{
				return;
			}
			position[index] = camera.transform.position;
			fov[index] = GetFOV(camera);
			viewProjection[index] = camera.projectionMatrix * camera.worldToCameraMatrix;
			// The calibration write has its own bound check against that list's length.
			if(index < calibration.Count) {
				calibration[index] = IndirectCameraCalibration.ConvertCalibrationToCameraData(indirect ? indirect.OptionalCalibration : null);
			}
			
			_workingPlanes = GeometryUtility.CalculateFrustumPlanes(camera);
			frustumPlane0[index] = new Vector4(_workingPlanes[0].normal.x, _workingPlanes[0].normal.y, _workingPlanes[0].normal.z, _workingPlanes[0].distance);
			frustumPlane1[index] = new Vector4(_workingPlanes[1].normal.x, _workingPlanes[1].normal.y, _workingPlanes[1].normal.z, _workingPlanes[1].distance);
			frustumPlane2[index] = new Vector4(_workingPlanes[2].normal.x, _workingPlanes[2].normal.y, _workingPlanes[2].normal.z, _workingPlanes[2].distance);
			frustumPlane3[index] = new Vector4(_workingPlanes[3].normal.x, _workingPlanes[3].normal.y, _workingPlanes[3].normal.z, _workingPlanes[3].distance);
			frustumPlane4[index] = new Vector4(_workingPlanes[4].normal.x, _workingPlanes[4].normal.y, _workingPlanes[4].normal.z, _workingPlanes[4].distance);
			frustumPlane5[index] = new Vector4(_workingPlanes[5].normal.x, _workingPlanes[5].normal.y, _workingPlanes[5].normal.z, _workingPlanes[5].distance);
		}

		/// <summary>
		/// Leaves these lists unchanged; it only asks the renderer singleton, when one exists, to
		/// unregister the camera.
		/// </summary>
		public void Remove(Camera cam) {
			if (IndirectRenderer.hasInstance) {
				IndirectRenderer.instance.UnregisterCamera(cam);
			}
		}

		public void Remove(int index) {
			if (index >= Count) {
				return;
			}
			position.RemoveAt(index);
			fov.RemoveAt(index);
			viewProjection.RemoveAt(index);
			calibration.RemoveAt(index);
			frustumPlane0.RemoveAt(index);
			frustumPlane1.RemoveAt(index);
			frustumPlane2.RemoveAt(index);
			frustumPlane3.RemoveAt(index);
			frustumPlane4.RemoveAt(index);
			frustumPlane5.RemoveAt(index);
		}

		public float GetFOV(UnityEngine.Camera camera) {
			// Stores the tangent of half the vertical field of view: 60 degrees becomes tan(30°) ≈
			// 0.577.
			return math.tan(math.radians(camera.fieldOfView * 0.5f));
		}

		public void Clear() {
			position.Clear();
			fov.Clear();
			viewProjection.Clear();
			calibration.Clear();
			frustumPlane0.Clear();
			frustumPlane1.Clear();
			frustumPlane2.Clear();
			frustumPlane3.Clear();
			frustumPlane4.Clear();
			frustumPlane5.Clear();
		}
		
		public bool GetCalibrationInversionForIndex(int index) {
			if (index < 0 || index > calibration.Count - 1) {
				return false;
			}
			// w holds invert culling as 1 or 0; any other value, or an out-of-range index, reads
			// as false.
			return calibration[index].w == 1f;
		}
		
		public bool GetCalibrationShadowSkipForIndex(int index) {
			if (index < 0 || index > calibration.Count - 1) {
				return false;
			}
			// x holds the shadow skip flag in the same 1-or-0 form.
			return calibration[index].x == 1f;
		}
	}
}
