/*
 * Tests what MeshSource keeps for its providers. Prototype lists refuse duplicate prefabs, and a
 * mesh cache reuses its entries and frees them on clear. Paint data is kept per provider and
 * transform and must survive serialization round trips. An extra texture is carried from the
 * source's renderer material into a provider's property block. PaintData on its own is checked for
 * painting, erasing, channel growth and the starting weight of filtered tree layers.
 */
using System.Collections.Generic;
using System.Reflection;
using DraroTia.FoliageRendering;
using DraroTia.MicroSplat;
using UnityEngine;
using Xunit;

namespace FoliageRenderer.Tests
{
    [Collection("scene")]
    public class MeshSourceTests : Scene
    {
        [Fact]
        public void KeepsPrototypesMeshesPaintAndExtraTextures()
        {
            var go = new GameObject("Source");
            // Kept inactive so its fields and option lists can be set before it starts.
            go.SetActive(false);
            var source = go.AddComponent<MeshSource>();
            var child = Prefab("ground");
            child.transform.parent = go.transform;
            // The extra texture option reads this property from the first child renderer's shared
            // material.
            child.GetComponent<MeshRenderer>().sharedMaterial.SetTexture("_Splat", new Texture2D(2, 2) { name = "splat" });
            var config = ScriptableObject.CreateInstance<TerrainNeighborPropertyConfig>();
            Set(config, "activeProperty", "_SplatOn");
            // Only the active flag and the centre name are given; the other property names stay
            // unset.
            Set(config, "propertyC", "_SplatC");
            source.extraTextureOptions.Add(new ExtraTextureOption { config = config, textureProperty = "_Splat" });
            var provider = new GameObject("Provider").AddComponent<PlainProvider>();
            Set(source, "_providersToTexture", new List<IndirectProviderBase> { provider });
            go.SetActive(true);

            var oak = new TreePrototypeSerializable { prefab = Prefab("oak"), bendFactor = 0.5f };
            var grass = new DetailPrototypeSerializable { prefab = Prefab("grass"), alignToGround = 1, minWidth = 2 };
            Assert.True(source.AddTreePrototype(oak));
            // A second prototype for the same prefab is refused even when its other settings
            // differ.
            Assert.False(source.AddTreePrototype(new TreePrototypeSerializable { prefab = oak.prefab }));
            Assert.True(source.AddDetailPrototype(grass));
            Assert.True(source.HasTreePrototypeForPrefab(oak.prefab));
            Assert.False(source.HasDetailPrototypeForPrefab(oak.prefab));
            var tree = Assert.Single(source.GetTreePrototypes());
            Assert.Equal((oak.prefab, 0.5f), (tree.prefab, tree.bendFactor));
            var detail = Assert.Single(source.GetDetailPrototypes());
            // The detail prototype exposes its prefab under prototype.
            Assert.Equal((grass.prefab, 1f, 2f), (detail.prototype, detail.alignToGround, detail.minWidth));
            Assert.True(source.RemoveDetailPrototype(grass));
            Assert.False(source.RemoveDetailPrototype(grass));

            var mesh = child.GetComponent<MeshFilter>().sharedMesh;
            var cache = source.FindOrCacheMesh(mesh);
            Assert.Same(cache, source.FindOrCacheMesh(mesh));
            Assert.Equal(mesh.triangles, cache.triangles.ToArray());
            source.ClearMeshCache();
            // Clearing the cache releases the native arrays of entries already handed out.
            Assert.False(cache.vertices.IsCreated);

            var paint = source.GetOrAddPaintData(provider, child.transform, mesh);
            Assert.Same(paint, source.GetOrAddPaintData(provider, child.transform, mesh));
            // The same mesh under another transform gets its own paint entry.
            Assert.NotSame(paint, source.GetOrAddPaintData(provider, go.transform, mesh));
            Assert.Null(source.GetPaintData(provider, new GameObject("Other").transform));
            paint.PaintDetail(2, 0, 0.75f);
            source.OnBeforeSerialize();
            // Serializing releases the native weight arrays.
            Assert.False(paint.detailDensities.IsCreated);
            var serialized = (List<PaintData>)typeof(MeshSource).GetField("serializedTreeDensities", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(source);
            serialized.Insert(0, new PaintData(4, provider));
            // Two extra entries are placed ahead of the real one, one of them for the same child
            // transform; the stored 0.75 must still come back after deserializing.
            serialized.Insert(0, new PaintData(4, provider) { parentTransform = child.transform });
            source.OnAfterDeserialize();
            Assert.Equal(0.75f, source.GetPaintData(provider, child.transform).GetDetailWeight(2, 0));

            provider.Refresh(true);
            // The config's active flag is set to 1 and the texture goes under the centre name on
            // refresh.
            Assert.Equal(1, provider.PropertyBlock.GetFloat("_SplatOn"));
            Assert.Equal("splat", provider.PropertyBlock.GetTexture("_SplatC").name);
        }

        [Fact]
        public void PaintDataPaintsErasesAndGrowsChannels()
        {
            var paint = new PaintData(4, null);
            paint.PaintTree(1, 0, 0.3f);
            paint.PaintTree(1, 2, 0.5f);
            // Painting tree channel 2 grows the array to three channels of four values, 3 × 4 =
            // 12.
            Assert.Equal(12, paint.treeDensities.Length);
            // A second tree paint at index 1 leaves channel 0 at 0, so tree channels at one index
            // replace each other; detail channels below do not.
            Assert.Equal((0f, 0.5f), (paint.GetTreeWeight(1, 0), paint.GetTreeWeight(1, 2)));
            paint.EraseSelectTree(1, 2);
            Assert.Equal(0, paint.GetTreeWeight(1, 2));

            paint.PaintDetail(3, 0, 0.25f);
            paint.PaintDetail(3, 1, 0.5f);
            Assert.Equal((0.25f, 0.5f), (paint.GetDetailWeight(3, 0), paint.GetDetailWeight(3, 1)));
            // Erasing one detail channel leaves the other at that index untouched.
            paint.EraseSelectDetail(3, 0);
            Assert.Equal((0f, 0.5f), (paint.GetDetailWeight(3, 0), paint.GetDetailWeight(3, 1)));
            Assert.Equal(0, paint.GetDetailWeight(3, 4));
            Assert.Equal(20, paint.detailDensities.Length);
            // Clears every detail channel at index 3.
            paint.EraseDetailWeights(3);
            Assert.Equal(0, paint.GetDetailWeight(3, 1));

            paint.PaintDetail(0, 4, 1);
            paint.BeforeSerialize();
            Assert.False(paint.treeDensities.IsCreated);
            // Painting still works after serialization released the arrays, and the earlier detail
            // weight is kept.
            paint.PaintTree(2, 1, 0.25f);
            Assert.Equal((1f, 0.25f), (paint.GetDetailWeight(0, 4), paint.GetTreeWeight(2, 1)));
            paint.BeforeSerialize();
            paint.Deserialize();
            Assert.Equal(1, paint.GetDetailWeight(0, 4));
        }

        [Fact]
        public void NewChannelsOfAFilteredTreeLayerStartFull()
        {
            var go = new GameObject("Source");
            go.SetActive(false);
            go.AddComponent<MeshSource>();
            var trees = go.AddComponent<MeshTreeProvider>();
            var options = new ProceduralOptions(null);
            options.FilterSet.slopeFilter.enabled = 1;
            Set(trees, "_proceduralOptions", new List<ProceduralOptions> { options });
            // With the slope filter on, an index in a new channel starts at full weight; with it
            // off it starts at 0.
            Assert.Equal(1, new PaintData(3, trees).GetTreeWeight(2, 0));
            options.FilterSet.slopeFilter.enabled = 0;
            Assert.Equal(0, new PaintData(3, trees).GetTreeWeight(2, 0));
        }
    }
}
