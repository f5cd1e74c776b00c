/*
 * Exercises the mesh-based tree and detail providers in a live scene. Each test builds an inactive
 * object with a MeshSource and quad children, adds a provider with its prefabs and procedural
 * options, then activates it and steps frames. Results are read back in two ways: from the
 * camera's rendered calls, matched by the prefab's mesh, and from the detail provider's cells,
 * read through reflection. Options are changed after activation and applied with Refresh(true)
 * followed by a frame, so each check sees freshly generated instances.
 */
using System.Collections.Generic;
using System.Linq;
using DraroTia.FoliageRendering;
using UnityEngine;
using Xunit;

namespace FoliageRenderer.Tests
{
    [Collection("scene")]
    public class MeshProviderTests : Scene
    {
        /// <summary>An inactive object over a 20 x 20 quad at y 5, to be given its providers before it starts.</summary>
        static GameObject MeshObject()
        {
            // Created active by default, so it is switched off first; components added before
            // SetActive(true) are then all present when it starts.
            var root = new GameObject("Mesh Object");
            root.SetActive(false);
            root.transform.position = new Vector3(0, 5, 0);
            var ground = new GameObject("Ground");
            ground.transform.parent = root.transform;
            ground.transform.localPosition = Vector3.zero;
            // The 20-unit quad spans -10..10 in x and z around the root, which is what the
            // position range checks in the first test assume.
            ground.AddComponent<MeshFilter>().sharedMesh = Quad(20);
            ground.AddComponent<MeshRenderer>();
            root.AddComponent<MeshSource>();
            return root;
        }

        static List<Matrix4x4> DrawnOf(IndirectCamera cam, GameObject prefab)
        {
            var mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
            // SelectMany flattens across calls, so instances split into shadow-casting and
            // non-casting calls are all counted together.
            return cam.Camera.rendered.Where(r => r.mesh == mesh).SelectMany(r => r.matrices).ToList();
        }

        static MeshCells CellsOf(MeshDetailProvider details)
        {
            // MeshCells is a non-public instance property; if it is renamed, GetProperty returns
            // null and the GetValue call throws.
            return (MeshCells)typeof(MeshDetailProvider).GetProperty("MeshCells", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(details);
        }

        [Fact]
        public void ScattersTreesOverTheMeshWithShadowsClipAndBlockAndBuildsCollidersOnEachRefresh()
        {
            Manager();
            var cam = Camera(new Vector3(0, 30, -30), new Vector3(0, 5, 0));
            var root = MeshObject();
            var low = new GameObject("Low");
            low.transform.parent = root.transform;
            low.transform.localPosition = new Vector3(0, -25, 0);
            low.AddComponent<MeshFilter>().sharedMesh = Quad(20);
            low.AddComponent<MeshRenderer>();
            var bush = Prefab("bush");
            bush.AddComponent<BoxCollider>().size = new Vector3(1, 2, 1);
            var trees = root.AddComponent<MeshTreeProvider>();
            trees._prefabs.Add(bush);
            var options = new ProceduralOptions(bush);
            options.Randomization.scaleRangeX = new Vector2(2, 3);
            options.Randomization.rotationRangeY = new Vector2(0, 360);
            // Set writes the private field by name, so the options list must be in place before
            // activation.
            Set(trees, "_proceduralOptions", new List<ProceduralOptions> { options });
            Set(trees, "_generateCollidersOnStart", true);
            trees.PropertyBlock.SetFloat("_Probe", 1);
            root.SetActive(true);
            Frames(2);

            var drawn = DrawnOf(cam, bush);
            Assert.All(drawn, m =>
            {
                var p = m.GetPosition();
                Assert.InRange(p.x, -10, 10); Assert.InRange(p.z, -10, 10);
                // Each instance must sit on one of the two quads, within 0.01 of y 5 or y -20.
                Assert.True(p.y > 4.99f && p.y < 5.01f || p.y > -20.01f && p.y < -19.99f);
            });
            // Both quads must receive instances, not only the upper one.
            Assert.Contains(drawn, m => m.GetPosition().y < 0);
            Assert.Contains(drawn, m => m.GetPosition().y > 0);
            Assert.All(cam.Camera.rendered, r => Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, r.shadowCastingMode));
            Assert.All(cam.Camera.rendered, r => Assert.Same(trees.PropertyBlock, r.renderParams.matProps));

            trees.Refresh(true);
            Frames(1);
            drawn = DrawnOf(cam, bush);
            // Ground is child 0 and Low is child 1, so the collider container is expected as the
            // third child.
            var colliders = root.transform.GetChild(2);
            Assert.Equal("Colliders", colliders.gameObject.name);
            // One collider per drawn instance.
            Assert.Equal(drawn.Count, colliders.childCount);
            for (int i = 0; i < colliders.childCount; i++)
            {
                var c = colliders.GetChild(i);
                // Colliders are paired with matrices by position within 0.001; Single fails if no
                // instance or two instances match.
                var m = drawn.Single(d => Vector3.Distance(d.GetPosition(), c.position) < 0.001f);
                // The matrix's Z and Y columns give the instance's forward and up, so a collider
                // rotated to match agrees within 0.1 degrees.
                Assert.True(Vector3.Angle(c.forward, m.GetColumn(2)) < 0.1f && Vector3.Angle(c.up, m.GetColumn(1)) < 0.1f);
                // Column 0's length is the x scale, drawn from the 2..3 range set above.
                Assert.Equal(((Vector3)m.GetColumn(0)).magnitude, c.localScale.x, 4);
                Assert.True(c.GetComponent<BoxCollider>().size == new Vector3(1, 2, 1));
            }
        }

        [Fact]
        public void FiltersAndPaintedWeightsDecideWhereTreesGo()
        {
            Manager();
            var cam = Camera(new Vector3(0, 30, -30), new Vector3(0, 5, 0));
            var root = MeshObject();
            // A child with a MeshFilter but no mesh or renderer; every count below is taken with
            // it present.
            new GameObject("No mesh").AddComponent<MeshFilter>().transform.parent = root.transform;
            var bush = Prefab("bush");
            var trees = root.AddComponent<MeshTreeProvider>();
            trees._prefabs.Add(bush);
            var options = new ProceduralOptions(bush);
            Set(trees, "_proceduralOptions", new List<ProceduralOptions> { options });
            root.SetActive(true);
            Frames(2);
            // Baseline count with no filters or paint, used as the upper bound for the partial
            // cases.
            int all = DrawnOf(cam, bush).Count;

            // painted: only around the painted vertex (the quad's corner at -x, -z)
            var ground = root.transform.GetChild(0);
            // Paint data is keyed by provider and by the ground transform.
            var paint = root.GetComponent<MeshSource>().GetOrAddPaintData(trees, ground, ground.GetComponent<MeshFilter>().sharedMesh);
            paint.PaintTree(0, 0, 1);
            Set(trees, "_painted", true);
            trees.Refresh(true);
            Frames(1);
            var painted = DrawnOf(cam, bush);
            // Painting restricts placement without removing it, so the count lands strictly
            // between 1 and the baseline.
            Assert.InRange(painted.Count, 1, all - 1);
            // A negative mean x shows the instances cluster on the painted side.
            Assert.True(painted.Average(m => m.GetPosition().x) < -2);
            Set(trees, "_painted", false);

            // a height filter that ends below the mesh keeps nothing; one around it keeps all
            options.FilterSet.heightFilter = new Filter { enabled = 1, range = new Vector2(-10, 0), smoothness = new Vector2(0, 1), weight = 1 };
            // The options object is the one held in the provider's list, so editing it and
            // refreshing applies the new filter.
            trees.Refresh(true);
            Frames(1);
            Assert.Empty(DrawnOf(cam, bush));
            // The mesh sits at y 5, inside 0..10, so every point passes again.
            options.FilterSet.heightFilter.range = new Vector2(0, 10);
            trees.Refresh(true);
            Frames(1);
            Assert.Equal(all, DrawnOf(cam, bush).Count);

            // a slope filter that starts above the flat mesh's slope keeps nothing
            options.FilterSet.slopeFilter = new Filter { enabled = 1, range = new Vector2(10, 90), weight = 1 };
            trees.Refresh(true);
            Frames(1);
            Assert.Empty(DrawnOf(cam, bush));
            // The noise cases below expect some points to survive, so the slope filter is given
            // zero weight rather than left to reject everything.
            options.FilterSet.slopeFilter.weight = 0;

            // noise lowers the filter's value in places: some of the points go
            foreach (var type in new[] { JobNoise.NoiseType.Simple, JobNoise.NoiseType.FBM, JobNoise.NoiseType.Worley })
            {
                // A negative balance pushes the noise down, lowering the filter value in places;
                // each noise type replaces the previous one.
                options.FilterSet.heightNoise = new JobNoise { noiseType = type, dimensions = JobNoise.Dimensions.Three, frequency = 0.3f, amplitude = 1, balance = -0.5f };
                trees.Refresh(true);
                Frames(1);
                Assert.InRange(DrawnOf(cam, bush).Count, 1, all - 1);
            }
        }

        [Fact]
        public void MeshDetailsFillCellsAndDrawTheCellsNearTheCamera()
        {
            Manager();
            // A camera off one corner, so only the near part of the large quad is in range.
            var cam = Camera(new Vector3(-30, 10, -30), new Vector3(0, 5, 0));
            var root = MeshObject();
            // A 100-unit quad spans -50..50, larger than the draw range from this camera.
            root.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh = Quad(100);
            var flower = Prefab("flower");
            var details = root.AddComponent<MeshDetailProvider>();
            details._prefabs.Add(flower);
            Set(details, "_proceduralOptions", new List<ProceduralOptions> { new ProceduralOptions(flower) { density = 0.1f } });
            root.SetActive(true);
            Frames(2);

            var drawn = DrawnOf(cam, flower);
            Assert.NotEmpty(drawn);
            // Nothing drawn may lie farther than 80 from the camera, so distant cells are expected
            // to be skipped.
            Assert.All(drawn, m => Assert.True(Vector3.Distance(m.GetPosition(), new Vector3(-30, 10, -30)) <= 80));
            Assert.Contains(drawn, m => m.GetPosition().x > 0);
            // The far corner region is about 99 away, e.g. from (-30, 10, -30) to (40, 5, 40):
            // sqrt(70² + 5² + 70²) ≈ 99 > 80.
            Assert.DoesNotContain(drawn, m => m.GetPosition().x > 40 && m.GetPosition().z > 40);

            // a child mesh added later, above the cells' bounds, is covered by new cells
            var above = new GameObject("Above");
            above.transform.parent = root.transform;
            // The root is at y 5, so this quad lies at world y 20, above the cells built for the
            // ground.
            above.transform.localPosition = new Vector3(0, 15, 0);
            above.AddComponent<MeshFilter>().sharedMesh = Quad(20);
            above.AddComponent<MeshRenderer>();
            Frames(2);
            // Instances above y 19 can only come from the new quad, so new cells must have been
            // made for it.
            Assert.Contains(DrawnOf(cam, flower), m => m.GetPosition().y > 19);
        }

        [Fact]
        public void MeshDetailsUnderAScaledTurnedParentAllLandInCells()
        {
            Manager();
            var cam = Camera(new Vector3(0, 60, 0), new Vector3(0, 5, 0));
            var parent = new GameObject("Parent");
            // The 1.6 scale widens the 20-unit quad to 32, so its edges reach ±16, past the ±10 of
            // the unscaled quad.
            parent.transform.localScale = new Vector3(1.6f, 1, 1.6f);
            parent.transform.rotation = Quaternion.Euler(0, 20, 0);
            var root = MeshObject();
            root.transform.parent = parent.transform;
            // The root keeps unit scale, so all scaling and turning comes from the parent.
            root.transform.localScale = Vector3.one;
            var flower = Prefab("flower");
            var details = root.AddComponent<MeshDetailProvider>();
            details._prefabs.Add(flower);
            root.SetActive(true);
            Frames(2);

            var drawn = DrawnOf(cam, flower);
            var cells = CellsOf(details);
            // Every matrix held in the cells must be drawn, so no instance was placed outside a
            // cell's bounds.
            Assert.Equal(cells.Cells.Sum(c => c.Matrices.Sum(m => m.Length)), drawn.Count);
            Assert.Contains(drawn, m => m.GetPosition().x > 15);
            Assert.Contains(drawn, m => m.GetPosition().x < -15);
        }

        [Fact]
        public void AggressivePruningEmptiesCellsThatReceivedNothing()
        {
            Manager();
            Camera(new Vector3(0, 10, -30), new Vector3(0, 5, 0));
            var root = MeshObject();
            var flower = Prefab("flower");
            var details = root.AddComponent<MeshDetailProvider>();
            details._prefabs.Add(flower);
            var options = new ProceduralOptions(flower);
            // The mesh is at y 5, far below 100..200, so no point passes this filter.
            options.FilterSet.heightFilter = new Filter { enabled = 1, range = new Vector2(100, 200), weight = 1 };
            Set(details, "_proceduralOptions", new List<ProceduralOptions> { options });
            root.SetActive(true);
            // The cells are read straight after activation without stepping frames, and are
            // expected to be filled already.
            var cells = CellsOf(details);
            // Without pruning, some cells still count as non-empty even though nothing passed the
            // filter.
            Assert.Contains(cells.Cells, c => !c.Empty);

            Set(details, "_aggressiveMeshCellPruning", true);
            // Matrices are rebuilt directly, without stepping frames, so the check sees the
            // pruning at once.
            details.RefreshMatrices();
            Assert.All(cells.Cells, c => Assert.True(c.Empty));
        }
    }
}
