/*
 * Tests IndirectRenderer through registered draws and the camera's recorded calls. Instances are
 * culled per camera by distance, world Y clip and view. They are split into shadow-casting and
 * non-casting calls at the shadow distance. LOD levels are chosen by screen height, which lodBias
 * and a calibration offset shift. Calibration can stretch or skip shadows and invert culling per
 * call. Also covered: BoundsInDrawDistance across several cameras, and what DrawMesh takes from a
 * renderer.
 */
using System.Collections.Generic;
using System.Linq;
using DraroTia.FoliageRendering;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FoliageRenderer.Tests
{
    [Collection("scene")]
    public class RendererTests : Scene
    {
        /// <summary>Registers a draw of the prefab at the positions; the renderer copies them.</summary>
        static void Register(string id, GameObject prefab, DrawOptions options, params Vector3[] positions)
        {
            var draws = new List<Draw>();
            var matrices = new NativeList<Matrix4x4>(positions.Length, Allocator.Persistent);
            foreach (var p in positions) matrices.Add(Matrix4x4.TRS(p, Quaternion.identity, Vector3.one));
            // The 1000-unit bounds are large enough that none of the test positions is culled by
            // bounds.
            Draw.AddToDrawList(prefab, draws, matrices, new RenderParams(), new Bounds(Vector3.zero, Vector3.one * 1000), options, Matrix4x4.identity);
            IndirectRenderer.instance.Register(id, draws);
            // Disposed straight after Register, so the renderer must not hold on to this list.
            matrices.Dispose();
        }

        static DrawOptions Options(float distance = 100, float shadow = 20)
        {
            return new DrawOptions { maxDistanceWorking = distance, shadowDistance = shadow };
        }

        [Fact]
        public void CullsByDistanceYClipAndFrustumAndSplitsShadows()
        {
            Manager();
            var cam = Camera(Vector3.zero, Vector3.forward);
            var bush = Prefab("bush");
            var options = Options();
            options.useWorldYClip = true;
            options.worldYClipHeight = -0.5f;
            // z 10 is inside the 20 shadow distance, z 50 is beyond it but inside 100, z 150 is
            // past 100, y -1 is below the clip and z -10 is behind the camera.
            Register("bushes", bush, options, new Vector3(0, 0, 10), new Vector3(0, 0, 50), new Vector3(0, 0, 150), new Vector3(0, -1, 10), new Vector3(0, 0, -10));
            // The test expects this later edit to leave the registered draw alone, since z 50 is
            // still drawn below.
            options.maxDistanceWorking = 1;
            Frames(1);

            var on = cam.Camera.rendered.Single(r => r.shadowCastingMode == ShadowCastingMode.On);
            var off = cam.Camera.rendered.Single(r => r.shadowCastingMode == ShadowCastingMode.Off);
            Assert.True(on.matrices.Single().GetPosition() == new Vector3(0, 0, 10));
            Assert.True(off.matrices.Single().GetPosition() == new Vector3(0, 0, 50));
            Assert.Same(bush.GetComponent<MeshRenderer>().sharedMaterial, on.material);
            Assert.Same(cam.Camera, on.renderParams.camera);

            IndirectRenderer.instance.Unregister("bushes");
            Frames(1);
            // After unregistering, the id draws nothing.
            Assert.Empty(cam.Camera.rendered);

            var proxy = Prefab("proxy");
            proxy.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            // With a 25 shadow distance, the shadow-only instance at 8 is drawn and the one at 40
            // is not.
            Register("proxies", proxy, Options(100, 25), new Vector3(0, 0, 8), new Vector3(0, 0, 40));
            Frames(1);
            var shadowOnly = Assert.Single(cam.Camera.rendered);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, shadowOnly.shadowCastingMode);
            Assert.True(shadowOnly.matrices.Single().GetPosition() == new Vector3(0, 0, 8));
        }

        [Fact]
        public void ChoosesTheLodLevelByScreenHeightAndBias()
        {
            Manager();
            var cam = Camera(Vector3.zero, Vector3.forward);
            var tree = new GameObject("tree");
            var near = Prefab("near"); near.transform.parent = tree.transform;
            var far = Prefab("far"); far.transform.parent = tree.transform;
            var lods = tree.AddComponent<LODGroup>();
            // LOD 0 holds down to half the screen height and LOD 1 down to a tenth; below that
            // nothing is drawn.
            lods.SetLODs(new[] { new LOD(0.5f, new Renderer[] { near.GetComponent<Renderer>() }), new LOD(0.1f, new Renderer[] { far.GetComponent<Renderer>() }) });
            Register("trees", tree, Options(), new Vector3(0, 0, 1), new Vector3(0, 0, 5), new Vector3(0, 0, 20));
            Frames(1);
            var nearMesh = near.GetComponent<MeshFilter>().sharedMesh;
            var farMesh = far.GetComponent<MeshFilter>().sharedMesh;
            // At bias 1 the instance at z 1 uses the near mesh, the one at 5 the far mesh, and the
            // one at 20 is culled.
            Assert.Equal((1, 1), (Drawn(cam, nearMesh), Drawn(cam, farMesh)));

            QualitySettings.lodBias = 4;
            Frames(1);
            // A bias of 4 moves the instance at 5 to the near mesh and brings the one at 20 back
            // on the far mesh.
            Assert.Equal((2, 1), (Drawn(cam, nearMesh), Drawn(cam, farMesh)));
            QualitySettings.lodBias = 1;
            Set(cam, "_optionalCalibration", CameraTests.Calibration(lodBiasOffset: 3));
            Frames(1);
            // The calibration offset of 3 on top of bias 1 is expected to give the same split as
            // bias 4.
            Assert.Equal((2, 1), (Drawn(cam, nearMesh), Drawn(cam, farMesh)));
        }

        [Fact]
        public void CalibrationScalesOrSkipsShadowsAndInvertsCulling()
        {
            Manager();
            var cam = Camera(Vector3.zero, Vector3.forward);
            Set(cam, "_optionalCalibration", CameraTests.Calibration(shadowRange: 3, invert: true));
            Register("bushes", Prefab("bush"), Options(), new Vector3(0, 0, 10), new Vector3(0, 0, 50));
            Frames(1);
            // The stretched shadow range takes in the instance at 50 too, so both land in one
            // shadow-casting call.
            Assert.Equal(2, Assert.Single(cam.Camera.rendered).matrices.Length);
            Assert.True(cam.Camera.rendered[0].invertCulling);
            // Inverted culling is set on the call itself; the global GL flag stays off.
            Assert.False(GL.invertCulling);

            Set(cam, "_optionalCalibration", CameraTests.Calibration(skipShadows: true));
            Frames(1);
            Assert.Equal(ShadowCastingMode.Off, Assert.Single(cam.Camera.rendered).shadowCastingMode);
            // Swapping in a new calibration also turns the inversion off again.
            Assert.False(cam.Camera.rendered[0].invertCulling);
        }

        [Fact]
        public void BoundsInDrawDistanceAsksEveryCamera()
        {
            Manager();
            var renderer = IndirectRenderer.instance;
            // With no cameras, nothing is in draw distance.
            Assert.False(renderer.BoundsInDrawDistance(new Bounds(), Vector3.zero, 1000));
            Camera(new Vector3(0, 0, -100), Vector3.zero);
            Camera(new Vector3(0, 0, 100), Vector3.zero);
            // The box spans z 40..60, so the camera at 100 is 40 from it: inside 45, outside 35.
            Assert.True(renderer.BoundsInDrawDistance(new Bounds(new Vector3(0, 0, 50), Vector3.one * 20), Vector3.zero, 45));
            Assert.False(renderer.BoundsInDrawDistance(new Bounds(new Vector3(0, 0, 50), Vector3.one * 20), Vector3.zero, 35));
            // The offset moves the box, so a zero box shifted to z 80 is exactly 20 from the
            // camera at 100.
            Assert.True(renderer.BoundsInDrawDistance(new Bounds(), new Vector3(0, 0, 80), 20));
        }

        [Fact]
        public void DrawMeshBundlesTheRenderersMeshMaterialsAndSettings()
        {
            var bush = Prefab("bush");
            bush.layer = 7;
            var r = bush.GetComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.TwoSided;
            r.receiveShadows = false;
            r.rendererPriority = 3;
            var bounds = new Bounds(Vector3.one, Vector3.one);
            var dm = new DrawMesh(bush.GetComponent<MeshFilter>(), r, r.sharedMaterials, bounds, new RenderParams { layer = 2 });
            Assert.Same(bush.GetComponent<MeshFilter>().sharedMesh, dm.mesh);
            Assert.Same(r.sharedMaterials, dm.materials);
            // The layer comes from the GameObject (7), overriding the 2 in the passed params.
            Assert.Equal((7, ShadowCastingMode.TwoSided, false, 3), (dm.renderParams.layer, dm.renderParams.shadowCastingMode, dm.renderParams.receiveShadows, dm.renderParams.rendererPriority));
            Assert.True(dm.renderParams.worldBounds == bounds);
            // Without a block, a new one is made and marked with _FR set to 1.
            Assert.Equal(1, dm.renderParams.matProps.GetInt("_FR"));

            var block = new MaterialPropertyBlock();
            Assert.Same(block, new DrawMesh(bush.GetComponent<MeshFilter>(), r, r.sharedMaterials, bounds, new RenderParams { matProps = block }).renderParams.matProps);
            // A block that is passed in is used as is and left empty.
            Assert.True(block.isEmpty);
        }
    }
}
