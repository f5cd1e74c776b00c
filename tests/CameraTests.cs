/*
 * Checks how cameras feed the renderer's per-camera data. It covers the registration of cameras
 * made before and after the manager, the packing of each camera's calibration asset into a
 * Vector4, and every per-camera list growing, shrinking and refreshing in step. The first test
 * goes through the scene set up by the Scene base class and reads
 * IndirectRenderer.instance.CameraData. The second builds a CameraData by hand, so it can probe
 * out-of-range indexes without a renderer.
 */
using DraroTia.FoliageRendering;
using UnityEngine;
using Xunit;

namespace FoliageRenderer.Tests
{
    [Collection("scene")]
    public class CameraTests : Scene
    {
        /// <summary>
        /// With the defaults (no shadow skip, range 1, offset 0, no inversion), this gives the same
        /// vector a camera without calibration is expected to pack: (0, 1, 0, 0).
        /// </summary>
        public static IndirectCameraCalibration Calibration(bool skipShadows = false, float shadowRange = 1, float lodBiasOffset = 0, bool invert = false)
        {
            var c = ScriptableObject.CreateInstance<IndirectCameraCalibration>();
            Set(c, "_skipShadows", skipShadows);
            Set(c, "_shadowRangeMultiplier", shadowRange);
            Set(c, "_lodBiasOffset", lodBiasOffset);
            Set(c, "_invertCulling", invert);
            return c;
        }

        [Fact]
        public void IndirectCamerasRegisterWithTheRendererAndPackTheirCalibration()
        {
            var early = Camera(new Vector3(1, 2, 3), Vector3.zero);
            Set(early, "_optionalCalibration", Calibration(true, 2, 0.5f, true));
            Manager();
            var late = Camera(new Vector3(4, 5, 6), Vector3.zero);
            var data = IndirectRenderer.instance.CameraData;
            Assert.Equal(2, data.Count);
            // Packed as (skip, shadow range, LOD bias offset, invert), with each bool as 0 or 1.
            // For example, (true, 2, 0.5, true) gives (1, 2, 0.5, 1).
            Assert.True(data.calibration[0] == new Vector4(1, 2, 0.5f, 1));
            Assert.True(data.calibration[1] == new Vector4(0, 1, 0, 0));
            Assert.True(data.GetCalibrationShadowSkipForIndex(0) && data.GetCalibrationInversionForIndex(0));
            // Index 5 is past both cameras, and the lookup is expected to answer false rather than
            // throw.
            Assert.False(data.GetCalibrationShadowSkipForIndex(1) || data.GetCalibrationInversionForIndex(5));

            // Disabling the early camera drops its entries and moves the late camera's entries to
            // index 0 at once, without a frame.
            early.enabled = false;
            Assert.Equal(1, data.Count);
            Assert.True((Vector3)data.position[0] == new Vector3(4, 5, 6));
            late.transform.position = new Vector3(7, 8, 9);
            Frames(1);
            Assert.True((Vector3)data.position[0] == new Vector3(7, 8, 9));

            // removing by camera leaves the lists to the renderer, which unregisters it
            data.Remove(late.Camera);
            Assert.Equal(0, data.Count);
        }

        [Fact]
        public void CameraDataListsStayInStep()
        {
            var a = new GameObject("A").AddComponent<UnityEngine.Camera>();
            var b = new GameObject("B").AddComponent<UnityEngine.Camera>();
            a.transform.position = new Vector3(0, 0, 0);
            b.transform.position = new Vector3(10, 0, 0);
            var data = new CameraData(a);
            data.Add(b, null);
            // A null camera is expected to be skipped, so the count stays at 2.
            data.Add((UnityEngine.Camera)null, null);
            Assert.Equal(2, data.Count);
            Assert.Equal(new[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2 }, new[] { data.position.Count, data.fov.Count, data.viewProjection.Count, data.calibration.Count,
                data.frustumPlane0.Count, data.frustumPlane1.Count, data.frustumPlane2.Count, data.frustumPlane3.Count, data.frustumPlane4.Count, data.frustumPlane5.Count });
            // fov holds the tangent of half the vertical angle. A 60° view gives tan 30°, and the
            // 90° view set later gives tan 45°, which is 1.
            Assert.Equal(Mathf.Tan(30 * Mathf.Deg2Rad), data.fov[0], 4);

            var bounds = data.GetBoundsForAllCameras(50);
            // With cameras at x 0 and x 10, the box is centred on their midpoint, and its extents
            // equal the given distance on every axis.
            Assert.True(bounds.center == new Vector3(5, 0, 0) && bounds.extents == new Vector3(50, 50, 50));

            b.fieldOfView = 90;
            data.Refresh(b, 1);
            // Index 2 is past the end, and refreshing it must not add an entry.
            data.Refresh(b, 2);
            Assert.Equal(1, data.fov[1], 4);
            Assert.Equal(2, data.Count);

            data.Remove(0);
            Assert.Equal(1, data.Count);
            Assert.Single(data.frustumPlane5);
            Assert.True((Vector3)data.position[0] == new Vector3(10, 0, 0));
            // A removal out of range is expected to be ignored.
            data.Remove(3);
            data.Clear();
            Assert.Equal(0, data.Count);
            Assert.Empty(data.calibration);
        }
    }
}
