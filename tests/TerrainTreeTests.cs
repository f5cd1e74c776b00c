/*
 * Checks TerrainTreeProvider against a terrain with oak and pine prototypes, counting drawn
 * instances per mesh on the test camera. A skipped instance index disappears after a refresh, and
 * a tree added to the terrain data shows up after one frame with no explicit refresh. Swapping in
 * another terrain keeps the skip list by index.
 */
using System.Linq;
using DraroTia.FoliageRendering;
using UnityEngine;
using Xunit;

namespace FoliageRenderer.Tests
{
    [Collection("scene")]
    public class TerrainTreeTests : Scene
    {
        [Fact]
        public void DrawsEachPrototypesInstancesLeavingSkippedOutAndRefreshesOnTreeChange()
        {
            var (terrainGo, oak, pine) = TreeTerrain();
            Manager();
            var cam = Camera(new Vector3(50, 20, 0), new Vector3(50, 0, 50));
            var trees = terrainGo.AddComponent<TerrainTreeProvider>();
            Frames(2);

            var oakMesh = oak.GetComponent<MeshFilter>().sharedMesh;
            var pineMesh = pine.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(2, Drawn(cam, oakMesh));
            Assert.Equal(1, Drawn(cam, pineMesh));
            var drawnAt = cam.Camera.rendered.Where(r => r.mesh == pineMesh).SelectMany(r => r.matrices).Single().GetPosition();
            Assert.True(drawnAt == new Vector3(50, 0, 60));

            // Skipping index 0 drops the oak count from 2 to 1 once refreshed, so that instance is
            // an oak.
            trees.AddSkipInstance(0);
            trees.Refresh(true);
            Frames(1);
            Assert.Equal(1, Drawn(cam, oakMesh));

            var data = terrainGo.GetComponent<Terrain>().terrainData;
            var more = data.treeInstances.ToList();
            more.Add(new TreeInstance { position = new Vector3(0.4f, 0, 0.5f), widthScale = 1, heightScale = 1, prototypeIndex = 1 });
            data.treeInstances = more.ToArray();
            // Only a frame passes here, so the provider is expected to notice the changed
            // treeInstances on its own.
            Frames(1);
            Assert.Equal(2, Drawn(cam, pineMesh));

            // another terrain: its own instances are drawn, index 0 still skipped
            var other = new GameObject("Other").AddComponent<Terrain>();
            other.terrainData = new TerrainData { size = data.size, treePrototypes = data.treePrototypes };
            other.terrainData.treeInstances = new[] { data.treeInstances[0], data.treeInstances[2] };
            trees.Terrain = other;
            trees.Refresh(true);
            Frames(1);
            // Old entries 0 and 2 become the new instances 0 and 1. Index 0, the oak, is still
            // skipped, leaving one pine.
            Assert.Equal((0, 1), (Drawn(cam, oakMesh), Drawn(cam, pineMesh)));
        }
    }
}
