/*
 * Exercises how IndirectDrawManager resolves drawing settings. This covers per-type options
 * against per-prefab overrides, and draw and shadow distances taken from manual values, terrain
 * settings or quality settings. It also covers merging a second manager into the single instance,
 * provider refreshes, terrain setup and the timed ProgrammaticOverrideTest sequence. Each test
 * builds its scene through the Scene base class, then checks results directly or counts what a
 * camera draws with Drawn.
 */
using DraroTia.FoliageRendering;
using UnityEngine;
using Xunit;

namespace FoliageRenderer.Tests
{
    [Collection("scene")]
    public class DrawSettingsTests : Scene
    {
        /// <summary>
        /// Builds an override for one prefab, switched on, with a manual draw distance. The
        /// distance is then the given number rather than one read from a terrain or from quality
        /// settings.
        /// </summary>
        static TreeOverrideOptions Override(GameObject prefab, float distance)
        {
            var o = new TreeOverrideOptions { prototype = new TreePrototypeSerializable { prefab = prefab }, overrideDrawOptions = true };
            o.drawOptions.distanceMode = DrawOptions.DistanceMode.Manual;
            o.drawOptions.maxDrawDistance = distance;
            return o;
        }

        [Fact]
        public void ResolvesOptionsDistancesAndBoundsPerTypeAndPrefabOverride()
        {
            var manager = Manager();
            var oak = Prefab("oak");
            var pine = Prefab("pine");
            var oakOverride = Override(oak, 300);
            manager.treeDrawType.overrides.Add(oakOverride);
            var terrain = new GameObject("Terrain").AddComponent<Terrain>();
            terrain.treeDistance = 100;

            Assert.Same(oakOverride, manager.FindOverrideOption(DrawType.Tree, oak));
            Assert.Same(oakOverride.drawOptions, manager.FindDrawOptions(DrawType.Tree, oak));
            Assert.Same(manager.treeDrawType.drawOptions, manager.FindDrawOptions(DrawType.Tree, pine));
            // No prefab is given, so the oak override's 300 beats the terrain's tree distance of
            // 100, and the larger value wins.
            Assert.Equal(300, manager.FindMaxDrawDistance(DrawType.Tree, terrain));
            // A detail type with no terrain and no overrides is expected to give 80, and the
            // object cache distance is expected to be 256.
            Assert.Equal(80, manager.FindMaxDrawDistance(DrawType.Detail, null));
            Assert.Equal(256, manager.FindCacheDistance(DrawType.Object));

            Assert.True(manager.GetDrawData(DrawType.Tree, oak, out var options, out var distance, out var bounds, terrain));
            Assert.Same(oakOverride.drawOptions, options);
            Assert.Equal(300, distance);
            // Bounds come from the override's prototype when the prefab has one.
            Assert.True(bounds == oakOverride.prototype.Bounds);
            Assert.True(manager.GetDrawData(DrawType.Tree, pine, out options, out distance, out bounds, terrain));
            // Pine has no override, so its distance is the terrain's treeDistance of 100 and its
            // bounds are a unit box at the origin.
            Assert.Equal(100, distance);
            Assert.True(bounds == new Bounds(Vector3.zero, Vector3.one));
            // A detail type with no prefab has nothing to resolve, so GetDrawData reports false.
            Assert.False(manager.GetDrawData(DrawType.Detail, null, out options, out distance, out bounds));

            // an override that is off leaves the type's options in force
            oakOverride.overrideDrawOptions = false;
            Assert.Same(manager.treeDrawType.drawOptions, manager.FindDrawOptions(DrawType.Tree, oak));
        }

        [Fact]
        public void DistancesComeFromManualQualityOrTerrainAndTheLargerWins()
        {
            var manual = new DrawOptions { distanceMode = DrawOptions.DistanceMode.Manual, maxDrawDistance = 50, shadowDistanceMode = DrawOptions.DistanceMode.Manual, shadowDistance = 400 };
            var quality = new DrawOptions();
            var terrain = new GameObject("Terrain").AddComponent<Terrain>();
            terrain.terrainData = new TerrainData();
            terrain.detailObjectDistance = 30;
            terrain.treeDistance = 40;

            // Manual mode ignores the terrain's 40 and gives its own 50.
            Assert.Equal(50, manual.GetMaxDrawDistance(null, terrain, DrawOptions.TerrainDistance.Tree));
            // Quality mode reads the terrain's detail or tree distance, and falls back to
            // QualitySettings when there is no terrain.
            Assert.Equal(30, quality.GetMaxDrawDistance(null, terrain, DrawOptions.TerrainDistance.Detail));
            Assert.Equal(40, quality.GetMaxDrawDistance(null, terrain, DrawOptions.TerrainDistance.Tree));
            Assert.Equal(QualitySettings.terrainDetailDistance, quality.GetMaxDrawDistance(null, null, DrawOptions.TerrainDistance.Detail));
            Assert.Equal(QualitySettings.terrainTreeDistance, quality.GetMaxDrawDistance(null, null, DrawOptions.TerrainDistance.Tree));
            // The first argument is another options object, and its manual 50 beats the terrain's
            // 40.
            Assert.Equal(50, quality.GetMaxDrawDistance(manual, terrain, DrawOptions.TerrainDistance.Tree));
            Assert.Equal(QualitySettings.shadowDistance, quality.GetMaxShadowDistance(null, null));
            // Shadow distances work the same way: quality mode gives
            // QualitySettings.shadowDistance, and the manual 400 wins when it is passed in.
            Assert.Equal(400, quality.GetMaxShadowDistance(manual, null));
        }

        [Fact]
        public void CollatesASecondManagersOverridesIntoTheInstance()
        {
            var manager = Manager();
            var oak = Prefab("oak");
            var pine = Prefab("pine");
            var kept = Override(oak, 300);
            manager.treeDrawType.overrides.Add(kept);

            var second = new GameObject("Second Manager");
            // The second manager stays inactive until its overrides are in place, so they are
            // already there when it is enabled.
            second.SetActive(false);
            var other = second.AddComponent<IndirectDrawManager>();
            other.treeDrawType.overrides.Add(Override(oak, 10));
            var pineOverride = Override(pine, 20);
            other.treeDrawType.overrides.Add(pineOverride);
            second.SetActive(true);
            Frames(1);

            Assert.Same(manager, IndirectDrawManager.instance);
            // Only pine's override moves over. The instance already holds an oak override, so the
            // second manager's oak override at 10 is dropped and the kept one stays first.
            Assert.Equal(new[] { kept, pineOverride }, manager.treeDrawType.overrides);
            // The second manager's GameObject is expected to be destroyed once the frame has run.
            Assert.True(second == null);
        }

        [Fact]
        public void RefreshesProvidersAllExistingAndByType()
        {
            var manager = Manager();
            Camera(new Vector3(50, 20, 0), new Vector3(50, 0, 50));
            var (terrainGo, oak, pine) = TreeTerrain();
            var trees = terrainGo.AddComponent<TerrainTreeProvider>();
            var details = terrainGo.AddComponent<TerrainDetailProvider>();
            int treeRefreshes = 0, detailRefreshes = 0;
            trees.OnPreRefresh += p => treeRefreshes++;
            details.OnPreRefresh += p => detailRefreshes++;
            Frames(1);
            Assert.Equal(new IndirectProviderBase[] { trees, details }, manager.providers);
            // The counters are reset after the first frame, so only the calls below are counted.
            treeRefreshes = detailRefreshes = 0;

            // Only tree providers refresh, so the detail count stays at 0.
            manager.RefreshExistingProvidersByType(DrawType.Tree, false, true);
            Assert.Equal((1, 0), (treeRefreshes, detailRefreshes));
            details.enabled = false;
            // A refresh of existing providers skips the disabled detail provider.
            manager.RefreshExistingProviders(false, true);
            Assert.Equal((2, 0), (treeRefreshes, detailRefreshes));
            manager.RefreshAllProviders(true, true);
            // Refreshing all providers reaches the disabled one too, and is expected to enable it
            // again.
            Assert.True(treeRefreshes > 2 && detailRefreshes > 0);
            Assert.True(details.enabled);
        }

        [Fact]
        public void RefreshTerrainsGivesEveryTerrainFoliageThatDisablingTurnsOff()
        {
            var manager = Manager();
            var cam = Camera(new Vector3(50, 20, 0), new Vector3(50, 0, 50));
            var (terrainGo, oak, pine) = TreeTerrain();
            var bare = new GameObject("Bare Terrain").AddComponent<Terrain>();
            bare.terrainData = new TerrainData();
            var data = terrainGo.GetComponent<Terrain>().terrainData;
            var grass = Prefab("grass");
            // The resolution is set first. SetDetailResolution only rebuilds layers that already
            // exist, and the detailPrototypes setter then makes one 16 by 16 layer at that
            // resolution.
            data.SetDetailResolution(16, 8);
            data.detailPrototypes = new[] { new DetailPrototype { prototype = grass, usePrototypeMesh = true, renderMode = DetailRenderMode.VertexLit } };
            var counts = new int[16, 16];
            // The array is indexed [y, x], so the texel at x 8, y 6 holds 3 grass instances. With
            // 8 texels per patch, that texel falls in patch (1, 0).
            counts[6, 8] = 3;
            data.SetDetailLayer(0, 0, 0, counts);

            manager.RefreshTerrains();
            Frames(2);
            Assert.Equal(2, manager.terrains.Count);
            var foliage = terrainGo.GetComponent<TerrainFoliageProvider>();
            Assert.NotNull(foliage);
            // Even the terrain with no trees or details gets a provider.
            Assert.NotNull(bare.GetComponent<TerrainFoliageProvider>());
            // The terrain's own drawing of trees and foliage is off while the providers draw. It
            // comes back on once the manager is disabled.
            Assert.False(terrainGo.GetComponent<Terrain>().drawTreesAndFoliage);
            // Expects 3 draws of meshes other than grass (the trees) and 3 draws of the grass
            // mesh, matching the 3 instances counted in the texel.
            Assert.Equal((3, 3), (Drawn(cam) - Drawn(cam, grass.GetComponent<MeshFilter>().sharedMesh), Drawn(cam, grass.GetComponent<MeshFilter>().sharedMesh)));

            manager.enabled = false;
            Assert.False(foliage.enabled);
            Assert.False(bare.GetComponent<TerrainFoliageProvider>().enabled);
            Assert.True(terrainGo.GetComponent<Terrain>().drawTreesAndFoliage);
        }

        [Fact]
        public void ProgrammaticOverrideTestStepsReachTheRefreshedProviders()
        {
            var manager = Manager();
            var cam = Camera(new Vector3(50, 20, 0), new Vector3(50, 0, 50));
            var (terrainGo, oak, pine) = TreeTerrain();
            terrainGo.AddComponent<TerrainTreeProvider>();
            manager.treeDrawType.overrides.Add(Override(oak, 5));
            // The override is switched off, so the first steps draw with the type's options. Its
            // distance of 5 has no effect until the test object changes it.
            manager.treeDrawType.overrides[0].overrideDrawOptions = false;
            new GameObject("Override Test").AddComponent<ProgrammaticOverrideTest>();
            var oakMesh = oak.GetComponent<MeshFilter>().sharedMesh;

            Frames(2, 1);   // t = 2: trees to 1000
            Assert.Equal(3, Drawn(cam));
            Frames(5, 1);   // t = 7: trees to 20
            Assert.Equal(0, Drawn(cam));
            Frames(15, 1);  // t = 22: the oak's override to 1000
            // Only the 2 oaks draw. The third tree, which has no override, is still limited to the
            // trees' distance of 20.
            Assert.Equal((2, 2), (Drawn(cam, oakMesh), Drawn(cam)));
            Frames(5, 1);   // t = 27: the override off again
            Assert.Equal(0, Drawn(cam));
        }
    }
}
