/*
 * Exercises the terrain detail path end to end. A terrain with one mesh detail prototype is
 * wrapped by a ProbeDetailProvider, frames are stepped, and the matrices recorded on the test
 * camera are checked for distance, ground alignment and density. Lower-level tests drive
 * CellSystem directly: they decode cell positions, compute visibility from camera distances, and
 * combine per-cell draw entries built by Entry into one draw per prototype. Loaded state is read
 * through each cell's loader, whose Dispose is expected to free its matrices and clear its
 * entries.
 */
using System.Collections.Generic;
using System.Linq;
using DraroTia.FoliageRendering;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace FoliageRenderer.Tests
{
    /// <summary>A terrain detail provider whose cells a test can read.</summary>
    public class ProbeDetailProvider : TerrainDetailProvider
    {
        public CellSystem Cells { get { return CellSystem; } }
    }

    /// <summary>
    /// xUnit runs test classes in the same collection one after another, so these scene tests do
    /// not run in parallel with each other.
    /// </summary>
    [Collection("scene")]
    public class TerrainDetailTests : Scene
    {
        /// <summary>
        /// Builds a 512 by 512 terrain whose detail map is 64 x 64 with 8 per patch, which gives 8
        /// x 8 patches of 64 units each. Every detail cell holds 4 grass instances, and align is
        /// passed straight to alignToGround.
        /// </summary>
        static (Terrain, GameObject) DetailTerrain(float[,] heights = null, float align = 0)
        {
            var grass = Prefab("grass");
            var data = new TerrainData { size = new Vector3(512, 20, 512) };
            if (heights != null) data.SetHeights(0, 0, heights);
            data.SetDetailResolution(64, 8);
            data.detailPrototypes = new[] { new DetailPrototype { prototype = grass, usePrototypeMesh = true, renderMode = DetailRenderMode.VertexLit, alignToGround = align } };
            var counts = new int[64, 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) counts[y, x] = 4;
            data.SetDetailLayer(0, 0, 0, counts);
            var terrain = new GameObject("Terrain").AddComponent<Terrain>();
            terrain.terrainData = data;
            return (terrain, grass);
        }

        [Fact]
        public void LoadsPatchesNearTheCamerasAndDrawsThemAllWithAtLoadCaching()
        {
            var manager = Manager();
            var cam = Camera(new Vector3(32, 10, 32), new Vector3(100, 0, 100));
            var (terrain, grass) = DetailTerrain();
            var details = terrain.gameObject.AddComponent<ProbeDetailProvider>();
            Frames(2);

            var drawn = cam.Camera.rendered.SelectMany(r => r.matrices).ToList();
            Assert.NotEmpty(drawn);
            // Every drawn instance must lie within 80 units of the camera, and exactly 4 of the 64
            // loaders may be loaded.
            Assert.All(drawn, m => Assert.True(Vector3.Distance(m.GetPosition(), new Vector3(32, 10, 32)) <= 80));
            Assert.Equal(4, details.Cells.cellLoaders.Count(l => l.loaded));

            // frames alone follow a moved camera; Streaming unloads the cells left behind
            cam.transform.position = new Vector3(480, 10, 480);
            Frames(3);
            drawn = cam.Camera.rendered.SelectMany(r => r.matrices).ToList();
            Assert.NotEmpty(drawn);
            Assert.All(drawn, m => Assert.True(Vector3.Distance(m.GetPosition(), new Vector3(480, 10, 480)) <= 80));
            // The cells are 64 units wide, so x entries above 384 belong to the two patch columns
            // nearest x = 512. Any cell still loaded must therefore be on the camera's new side.
            Assert.All(Enumerable.Range(0, 64).Where(i => details.Cells.cellLoaders[i].loaded), i => Assert.True(details.Cells.cells[i].x > 384));
            Assert.Equal(4, details.Cells.cellLoaders.Count(l => l.loaded));

            // AtLoad caching plus a forced refresh is expected to load all 64 cells at once.
            // Moving the camera back must then still draw near it without unloading any cell.
            manager.detailDrawType.cachingMode = CachingMode.AtLoad;
            details.Refresh(true);
            Assert.Equal(64, details.Cells.cellLoaders.Count(l => l.loaded));
            cam.transform.position = new Vector3(32, 10, 32);
            Frames(3);
            Assert.Contains(cam.Camera.rendered.SelectMany(r => r.matrices), m => Vector3.Distance(m.GetPosition(), new Vector3(32, 10, 32)) <= 80);
            Assert.Equal(64, details.Cells.cellLoaders.Count(l => l.loaded));
        }

        [Fact]
        public void AlignsToTheGroundWhenAskedAtTheSmallestDensity()
        {
            Manager();
            var cam = Camera(new Vector3(32, 30, 32), new Vector3(60, 0, 60));
            // Heights rise linearly with x from 0 to 1 across the 33 samples, so the terrain is a
            // plane climbing 20 units over 512 along x. Its normal is tilted, and the drawn
            // instances must follow it.
            var heights = new float[33, 33];
            for (int y = 0; y < 33; y++) for (int x = 0; x < 33; x++) heights[y, x] = x / 32f;
            var (terrain, grass) = DetailTerrain(heights, 1);
            terrain.gameObject.AddComponent<ProbeDetailProvider>();
            Frames(2);
            int full = Drawn(cam);
            // Column 1 of an instance matrix is its scaled local up axis. Normalizing it leaves
            // just the direction, which must be within 1 degree of the terrain normal.
            var up = ((Vector3)cam.Camera.rendered[0].matrices[0].GetColumn(1)).normalized;
            Assert.True(Vector3.Angle(up, terrain.terrainData.GetInterpolatedNormal(0.1f, 0.1f)) < 1, up.ToString());

            // Halving detailObjectDensity should draw about half as many instances. The window is
            // full / 10 either side, so full = 400 accepts 160 to 240.
            terrain.detailObjectDensity = 0.5f;
            terrain.GetComponent<ProbeDetailProvider>().Refresh(true);
            Frames(1);
            Assert.InRange(Drawn(cam), full / 2 - full / 10, full / 2 + full / 10);
        }

        /// <summary>
        /// Wraps the positions in one draw entry with identity rotation, bounds centred on the
        /// first position and a working distance of 1000, and returns the first entry AddToDrawList
        /// appended. The matrices use a Persistent NativeList, which needs an explicit dispose; the
        /// combining test expects the loader's Dispose to do it.
        /// </summary>
        static Draw Entry(GameObject prefab, params Vector3[] positions)
        {
            var list = new List<Draw>();
            var matrices = new NativeList<Matrix4x4>(positions.Length, Allocator.Persistent);
            foreach (var p in positions) matrices.Add(Matrix4x4.TRS(p, Quaternion.identity, Vector3.one));
            Draw.AddToDrawList(prefab, list, matrices, new RenderParams(), new Bounds(positions[0], Vector3.one), new DrawOptions { maxDistanceWorking = 1000 }, Matrix4x4.identity);
            return list[0];
        }

        [Fact]
        public void CellsDecodeTheirIndexAndFollowTheCameraDistances()
        {
            // Four by two by three cells of a 40 x 20 x 30 box are each 10 units on a side, 24 in
            // all, yet the array holds 48 entries. Index 13 decodes with x varying fastest: 13 = 1
            // + 4 * (1 + 2 * 1), so x = 1, y = 1, z = 1, giving centre (-5, 5, 0). Entry 24 + 13
            // is expected to hold (5, 5, 5), half the 10-unit edge.
            var cells = new CellSystem("cells");
            cells.SetupCells(4, 2, 3, new Bounds(Vector3.zero, new Vector3(40, 20, 30)), false);
            Assert.Equal(48, cells.cells.Length);
            Assert.True((Vector3)cells.cells[13] == new Vector3(-5, 5, 0));
            Assert.True((Vector3)cells.cells[24 + 13] == new Vector3(5, 5, 5));

            var cameraData = new CameraData();
            // With no camera the call reports no change, and cell 0 needs unloading.
            Assert.False(cells.ComputeCellVisibility(cameraData, 10, 20));
            Assert.True(cells.NeedUnload(0));
            var cam = new GameObject("Camera").AddComponent<UnityEngine.Camera>();
            cam.transform.position = new Vector3(-25, -5, -10);
            cameraData.Add(cam);
            // The first call after adding a camera returns true and an identical repeat returns
            // false. Measured by centre, cell 0 is 10 units from (-25, -5, -10), cell 1 is 20 and
            // cell 3 is 40. Only cell 0 may fall inside the first radius, cell 1 must be kept by
            // the second, and cell 3 lies past it.
            Assert.True(cells.ComputeCellVisibility(cameraData, 10, 20));
            Assert.False(cells.ComputeCellVisibility(cameraData, 10, 20));
            Assert.True(cells.IsPotentiallyVisible(0));
            Assert.False(cells.IsPotentiallyVisible(1));
            Assert.False(cells.NeedUnload(1));
            Assert.True(cells.NeedUnload(3));
        }

        [Fact]
        public void CombinesOnePrototypeAcrossCellsAndReleasesLoaders()
        {
            Manager();
            var cam = Camera(new Vector3(0, 5, -20), Vector3.zero);
            var grass = Prefab("grass");
            var cells = new CellSystem("combined");
            // Two 10-unit cells centred at x = -5 and x = 5 each get one entry of two grass
            // instances. paramSets is keyed by prefab, so both writes set the same parameter set
            // and the entries share one combined draw.
            cells.SetupCells(2, 1, 1, new Bounds(Vector3.zero, new Vector3(20, 10, 20)), false);
            foreach (var (loader, x) in new[] { (cells.cellLoaders[0], -5f), (cells.cellLoaders[1], 5f) })
            {
                var entry = Entry(grass, new Vector3(x, 0, 0), new Vector3(x, 0, 1));
                loader.entries.Add(entry);
                loader.loaded = true;
                cells.paramSets[grass] = new CellSystem.ParamSet { renderParams = entry.defaultParams, drawOptions = entry.drawOptions };
            }
            cells.CombineVisibleAndDraw(IndirectRenderer.instance.CameraData, 100);
            Frames(1);
            // The cells' 2 + 2 matrices must arrive as a single rendered call of 4.
            Assert.Equal(4, Assert.Single(cam.Camera.rendered).matrices.Length);

            var released = cells.cellLoaders[0].entries[0].matrices;
            // Disposing a loader is expected to free its entries' matrices, clear the list and
            // mark it unloaded. After that, the next combine draws only cell 1's 2 instances.
            cells.cellLoaders[0].Dispose();
            Assert.False(released.IsCreated);
            Assert.False(cells.cellLoaders[0].loaded);
            Assert.Empty(cells.cellLoaders[0].entries);
            cells.CombineVisibleAndDraw(IndirectRenderer.instance.CameraData, 100);
            Frames(1);
            Assert.Equal(2, Drawn(cam));

            // Reloading cell 0 with one instance brings the total to 2 + 1 = 3.
            cells.cellLoaders[0].entries.Add(Entry(grass, new Vector3(-5, 0, 2)));
            cells.cellLoaders[0].loaded = true;
            cells.CombineVisibleAndDraw(IndirectRenderer.instance.CameraData, 100);
            Frames(1);
            Assert.Equal(3, Drawn(cam));

            // Unregistering removes the renderer registration under the name passed to the
            // constructor.
            cells.UnregisterCells();
            Assert.False(IndirectRenderer.instance.IsRegistered("combined"));
        }
    }
}
