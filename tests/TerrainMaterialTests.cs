/*
 * Checks how terrain data reaches material property blocks. A 3 x 3 grid of linked terrains is
 * built, TerrainFoliageProvider and TerrainExtraDataConfig are configured, and after Refresh the
 * tree, detail and added provider blocks are read back. Neighbour slots follow
 * Terrain.SetNeighbors: L and R are the tiles at x - 1 and x + 1, U and B the tiles at z + 1 and z
 * - 1, and diagonals combine them. Each tile has a distinct height, position and splat texture
 * name, so a value read from a slot shows which tile supplied it. Config builds the per-slot
 * property names the blocks are keyed by.
 */
using DraroTia.FoliageRendering;
using DraroTia.MicroSplat;
using UnityEngine;
using Xunit;

namespace FoliageRenderer.Tests
{
    /// <summary>A provider with nothing of its own to draw.</summary>
    public class PlainProvider : IndirectProviderBase { }

    [Collection("scene")]
    public class TerrainMaterialTests : Scene
    {
        /// <summary>A 3 x 3 grid of 100-unit terrains, [column, row], each with a splat texture in its material.</summary>
        static Terrain[,] Grid(bool active = true)
        {
            var grid = new Terrain[3, 3];
            for (int x = 0; x < 3; x++)
                for (int z = 0; z < 3; z++)
                {
                    var go = new GameObject($"Terrain {x} {z}");
                    // An inactive object does not wake its components in Unity, so providers added
                    // to it can be configured before they start.
                    go.SetActive(active);
                    // Tile [x, z] sits at (100x, x + z, 100z) with height 10 + x + 3z. For
                    // example, [1, 1] is 14 high at y = 2 and its left neighbour [0, 1] is 13 high
                    // at y = 1; no two tiles share a height.
                    go.transform.position = new Vector3(x * 100, x + z, z * 100);
                    var t = go.AddComponent<Terrain>();
                    t.terrainData = new TerrainData { size = new Vector3(100, 10 + x + 3 * z, 100) };
                    t.terrainData.terrainLayers = new[] { new TerrainLayer { diffuseTexture = new Texture2D(4, 4) } };
                    t.terrainData.alphamapTextures = new[] { new Texture2D(4, 4) };
                    t.materialTemplate = new Material((Shader)null);
                    // Naming each splat texture after its GameObject lets a test tell which tile's
                    // texture ended up in a slot.
                    t.materialTemplate.SetTexture("_Splat", new Texture2D(8, 8) { name = go.name });
                    grid[x, z] = t;
                }
            for (int x = 0; x < 3; x++)
                for (int z = 0; z < 3; z++)
                    grid[x, z].SetNeighbors(x > 0 ? grid[x - 1, z] : null, z < 2 ? grid[x, z + 1] : null, x < 2 ? grid[x + 1, z] : null, z > 0 ? grid[x, z - 1] : null);
            return grid;
        }

        /// <summary>
        /// Creates a neighbour config whose eleven slot names become prefix_slot, for example
        /// "splat_propertyUL".
        /// </summary>
        static TerrainNeighborPropertyConfig Config(string prefix)
        {
            var c = ScriptableObject.CreateInstance<TerrainNeighborPropertyConfig>();
            foreach (var slot in new[] { "activeProperty", "basic", "propertyC", "propertyL", "propertyR", "propertyU", "propertyUL", "propertyUR", "propertyB", "propertyBL", "propertyBR" })
                Set(c, slot, prefix + "_" + slot);
            return c;
        }

        [Fact]
        public void FillsEachProvidersBlockWithTheTerrainsDataBeforeARefresh()
        {
            Manager();
            // Each tile is activated only after its provider's materialOptions are set, so the
            // options are in place before the object turns active.
            var grid = Grid(false);
            var splat = Config("splat");
            var extraData = ScriptableObject.CreateInstance<TerrainExtraDataConfig>();
            Set(extraData, "exportTerrainSize", PropertyMode.Basic);
            Set(extraData, "terrainSize", Config("size"));
            TerrainFoliageProvider centre = null;
            foreach (var t in grid)
            {
                var foliage = t.gameObject.AddComponent<TerrainFoliageProvider>();
                foliage.materialOptions = new MaterialOptions
                {
                    albedoMapGeneration = TerrainFoliageProvider.AlbedoGenerationRes.Res256,
                    supplyHeightmaps = true, supplyNormalmaps = true, extraDataOptions = extraData
                };
                foliage.materialOptions.extraTextureOptions.Add(new ExtraTextureOption { config = splat, textureProperty = "_Splat" });
                t.gameObject.SetActive(true);
                if (t == grid[1, 1]) centre = foliage;
            }
            var extra = new GameObject("Extra").AddComponent<PlainProvider>();
            Assert.True(centre.AddAdditionalProvider(extra));
            // Adding the same provider twice returns false the second time, and
            // ContainsAdditionalProvider confirms the first add.
            Assert.False(centre.AddAdditionalProvider(extra));
            Assert.True(centre.ContainsAdditionalProvider(extra));
            // While an enabled provider sits on the terrain, Unity's own tree and detail drawing
            // is expected to be off. Disabling the provider below turns it back on.
            Assert.False(grid[1, 1].drawTreesAndFoliage);

            centre.Refresh(true);
            var c = grid[1, 1];
            // The tree, detail and added blocks must all carry the centre tile's size and
            // position, its heightmap, normal map and 256-pixel albedo, neighbour maps such as the
            // left heightmap and upper-right normal map, and each tile's splat texture.
            foreach (var block in new[] { centre.TreeProvider.PropertyBlock, centre.DetailProvider.PropertyBlock, extra.PropertyBlock })
            {
                Assert.True((Vector3)block.GetVector("_TerrainSize") == c.terrainData.size);
                Assert.True((Vector3)block.GetVector("_TerrainPosition") == c.transform.position);
                Assert.Same(c.terrainData.heightmapTexture, block.GetTexture("_TerrainHeightC"));
                Assert.Same(c.normalmapTexture, block.GetTexture("_TerrainNormalC"));
                Assert.Same(centre.AlbedoTexture, block.GetTexture("_TerrainAlbedoC"));
                Assert.Equal(256, centre.AlbedoTexture.width);
                Assert.Same(grid[0, 1].terrainData.heightmapTexture, block.GetTexture("_TerrainHeightL"));
                Assert.Same(grid[2, 2].normalmapTexture, block.GetTexture("_TerrainNormalUR"));
                Assert.Same(grid[0, 0].GetComponent<TerrainFoliageProvider>().AlbedoTexture, block.GetTexture("_TerrainAlbedoBL"));
                // The active flag reads 1, and each slot holds the tile in its direction; for [1,
                // 1], UL is [0, 2] and B is [1, 0].
                Assert.Equal(1, block.GetFloat("splat_activeProperty"));
                Assert.Equal("Terrain 1 1", block.GetTexture("splat_propertyC").name);
                Assert.Equal("Terrain 0 1", block.GetTexture("splat_propertyL").name);
                Assert.Equal("Terrain 2 1", block.GetTexture("splat_propertyR").name);
                Assert.Equal("Terrain 0 2", block.GetTexture("splat_propertyUL").name);
                Assert.Equal("Terrain 1 0", block.GetTexture("splat_propertyB").name);
                Assert.True((Vector3)block.GetVector("size_basic") == c.terrainData.size);
            }

            // Once removed and cleared, the extra block must stay empty through a refresh, so the
            // provider no longer writes to it.
            Assert.True(centre.RemoveAdditionalProvider(extra));
            extra.PropertyBlock.Clear();
            centre.Refresh(true);
            Assert.True(extra.PropertyBlock.isEmpty);

            // Re-enabling and refreshing is expected to leave the albedo texture created again.
            centre.enabled = false;
            Assert.True(grid[1, 1].drawTreesAndFoliage);
            centre.enabled = true;
            centre.Refresh(true);
            Assert.True(centre.AlbedoTexture.IsCreated);
        }

        [Fact]
        public void OnlyTheFrFlagWithoutOptionsToSupplyAndNormalsOrExtraDataAlonePassThrough()
        {
            // With default options only the _FR flag of 1 is written, and terrain size and the
            // maps are absent.
            var grid = Grid();
            var c = grid[1, 1];
            var foliage = c.gameObject.AddComponent<TerrainFoliageProvider>();
            var extra = new GameObject("Extra").AddComponent<PlainProvider>();
            foliage.AddAdditionalProvider(extra);
            foliage.Refresh(true);
            Assert.Equal(1, extra.PropertyBlock.GetInt("_FR"));
            Assert.False(extra.PropertyBlock.HasProperty("_TerrainSize"));

            // Turning on normal maps alone also brings size and position, along with the centre
            // and upper normal maps.
            foliage.materialOptions.supplyNormalmaps = true;
            foliage.Refresh(true);
            Assert.True((Vector3)extra.PropertyBlock.GetVector("_TerrainSize") == c.terrainData.size);
            Assert.True((Vector3)extra.PropertyBlock.GetVector("_TerrainPosition") == c.transform.position);
            Assert.Same(c.normalmapTexture, extra.PropertyBlock.GetTexture("_TerrainNormalC"));
            Assert.Same(grid[1, 2].normalmapTexture, extra.PropertyBlock.GetTexture("_TerrainNormalU"));

            var config = ScriptableObject.CreateInstance<TerrainExtraDataConfig>();
            Set(config, "exportTerrainSize", PropertyMode.Basic);
            Set(config, "terrainSize", Config("size"));
            // Options holding only the extra data config still write its size_basic value. The
            // block is cleared first, so that value cannot be left over from the earlier refresh.
            foliage.materialOptions = new MaterialOptions { extraDataOptions = config };
            extra.PropertyBlock.Clear();
            foliage.Refresh(true);
            Assert.True((Vector3)extra.PropertyBlock.GetVector("size_basic") == c.terrainData.size);
        }

        [Fact]
        public void ExtraDataConfigWritesBasicOrNeighborValues()
        {
            var grid = Grid();
            var config = ScriptableObject.CreateInstance<TerrainExtraDataConfig>();
            // All four exports are set to Basic with their own configs, so each writes a
            // name_basic value: size as a vector, height as heightmapScale.y, position as a vector
            // and the y offset as position.y.
            foreach (var (mode, map) in new[] { ("exportTerrainSize", "terrainSize"), ("exportTerrainHeight", "terrainHeight"), ("exportTerrainPosition", "terrainPosition"), ("exportTerrainYOffset", "terrainYOffset") })
            {
                Set(config, mode, PropertyMode.Basic);
                Set(config, map, Config(map));
            }
            var c = grid[1, 1];
            var block = new MaterialPropertyBlock();
            config.ProcessConfigForMaterialPropertyBlock(block, c);
            Assert.Equal(1, block.GetFloat("terrainSize_activeProperty"));
            Assert.True((Vector3)block.GetVector("terrainSize_basic") == c.terrainData.size);
            Assert.Equal(c.terrainData.heightmapScale.y, block.GetFloat("terrainHeight_basic"));
            Assert.True((Vector3)block.GetVector("terrainPosition_basic") == c.transform.position);
            Assert.Equal(c.transform.position.y, block.GetFloat("terrainYOffset_basic"));
            // Basic mode writes no neighbour slots.
            Assert.False(block.HasProperty("terrainSize_propertyC"));

            foreach (var mode in new[] { "exportTerrainSize", "exportTerrainHeight", "exportTerrainPosition", "exportTerrainYOffset" })
                Set(config, mode, PropertyMode.UseNeighbors);
            block = new MaterialPropertyBlock();
            // In UseNeighbors mode each value comes from the tile in that slot's direction. With
            // these flags, upper-left position is written but upper-right is not, even though tile
            // [2, 2] exists.
            config.ProcessConfigForMaterialPropertyBlock(block, c, true, false, true, true);
            Assert.True((Vector3)block.GetVector("terrainSize_propertyC") == c.terrainData.size);
            Assert.True((Vector3)block.GetVector("terrainSize_propertyL") == grid[0, 1].terrainData.size);
            Assert.Equal(grid[2, 1].terrainData.heightmapScale.y, block.GetFloat("terrainHeight_propertyR"));
            Assert.True((Vector3)block.GetVector("terrainPosition_propertyUL") == grid[0, 2].transform.position);
            Assert.False(block.HasProperty("terrainPosition_propertyUR"));
            // The bottom-right tile [2, 0] is at y = 2 and the bottom tile [1, 0] at y = 1, so
            // these two checks tell the slots apart.
            Assert.Equal(grid[2, 0].transform.position.y, block.GetFloat("terrainYOffset_propertyBR"));
            Assert.Equal(grid[1, 0].transform.position.y, block.GetFloat("terrainYOffset_propertyB"));

            block = new MaterialPropertyBlock();
            // For the left-edge tile [0, 1] with default flags, upper-right comes from [1, 2]. UL
            // and BL have no tile beyond x = 0 and stay unset.
            config.ProcessConfigForMaterialPropertyBlock(block, grid[0, 1]);
            Assert.True((Vector3)block.GetVector("terrainPosition_propertyUR") == grid[1, 2].transform.position);
            Assert.False(block.HasProperty("terrainSize_propertyUL") || block.HasProperty("terrainHeight_propertyBL") || block.HasProperty("terrainYOffset_propertyUL"));
        }
    }
}
