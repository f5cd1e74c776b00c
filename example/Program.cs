// The host's part: builds a scene on the engine stand-in, runs frames and prints what the camera drew.
using System;
using System.Linq;
using DraroTia.FoliageRendering;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Builds a flat square of side size on the XZ plane, centred on the origin, from four corners
    /// and two triangles; size 4 gives corners at plus and minus 2 on x and z.
    /// </summary>
    static Mesh Quad(float size)
    {
        float h = size / 2;
        var mesh = new Mesh
        {
            vertices = new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(h, 0, h), new Vector3(-h, 0, h) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 },
            name = "quad " + size
        };
        mesh.RecalculateNormals();
        return mesh;
    }

    static GameObject Prefab(string name, float size)
    {
        var go = new GameObject(name);
        // Parks the source object far below the scene, away from the camera at height 40.
        go.transform.position = new Vector3(0, -10000, 0);
        var mesh = Quad(size);
        // The frame report groups drawn instances by mesh name, so naming the mesh after the
        // prefab makes each report line read by prefab name.
        mesh.name = name;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = name };
        return go;
    }

    static void Main()
    {
        var manager = new GameObject("Indirect Draw Manager").AddComponent<IndirectDrawManager>();

        // A terrain with heights, two tree prototypes with instances and a mesh detail layer.
        var data = new TerrainData { heightmapResolution = 33, size = new Vector3(200, 20, 200) };
        // Heights are 0.1 plus a sine of amplitude 0.1, so they range from 0 to 0.2 of the
        // terrain's 20-unit height, that is 0 to 4 units.
        var heights = new float[33, 33];
        for (int y = 0; y < 33; y++)
            for (int x = 0; x < 33; x++)
                heights[y, x] = 0.1f + 0.1f * Mathf.Sin(x * 0.3f);
        data.SetHeights(0, 0, heights);
        data.treePrototypes = new[] { new TreePrototype { prefab = Prefab("oak", 4) }, new TreePrototype { prefab = Prefab("pine", 3) } };
        // A fixed seed makes the tree positions, and so the printed counts, the same on every run.
        var random = new System.Random(1);
        // Sixty trees with normalized positions across the terrain; i % 2 alternates the two
        // prototypes, giving 30 of each.
        data.treeInstances = Enumerable.Range(0, 60).Select(i => new TreeInstance
        {
            position = new Vector3((float)random.NextDouble(), 0, (float)random.NextDouble()),
            widthScale = 1, heightScale = 1, prototypeIndex = i % 2
        }).ToArray();
        // 64 detail cells per side in patches of 16, so 4 by 4 patches.
        data.SetDetailResolution(64, 16);
        data.detailPrototypes = new[] { new DetailPrototype { prototype = Prefab("grass", 0.5f), usePrototypeMesh = true, renderMode = DetailRenderMode.VertexLit } };
        // Every detail cell asks for a count of 2.
        var details = new int[64, 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
                details[y, x] = 2;
        data.SetDetailLayer(0, 0, 0, details);
        var terrain = new GameObject("Terrain").AddComponent<Terrain>();
        terrain.terrainData = data;

        // A mesh object whose child mesh receives scattered prefabs.
        var meshObject = new GameObject("Mesh Object");
        // Kept inactive while its child and providers are set up; components added to an inactive
        // object get OnEnable only at SetActive(true) below, by which time the prefab lists are
        // filled.
        meshObject.SetActive(false);
        // The middle of the 200 by 200 terrain, 30 units up.
        meshObject.transform.position = new Vector3(100, 30, 100);
        var ground = new GameObject("Ground");
        ground.transform.parent = meshObject.transform;
        ground.transform.localPosition = Vector3.zero;
        ground.AddComponent<MeshFilter>().sharedMesh = Quad(20);
        ground.AddComponent<MeshRenderer>();
        meshObject.AddComponent<MeshSource>();
        var bush = Prefab("bush", 2);
        var meshTrees = meshObject.AddComponent<MeshTreeProvider>();
        meshTrees._prefabs.Add(bush);
        var flower = Prefab("flower", 0.3f);
        var meshDetails = meshObject.AddComponent<MeshDetailProvider>();
        meshDetails._prefabs.Add(flower);
        meshObject.SetActive(true);

        var cameraObject = new GameObject("Main Camera");
        // Ten units above and 40 behind the mesh object, pitched 20 degrees down toward it.
        cameraObject.transform.position = new Vector3(100, 40, 60);
        cameraObject.transform.rotation = Quaternion.Euler(20, 0, 0);
        cameraObject.AddComponent<Camera>();
        var indirectCamera = cameraObject.AddComponent<IndirectCamera>();

        // Called once the terrain and camera exist.
        manager.RefreshTerrains();
        // Adds an override for the oak prefab with default draw options and the override flag left
        // off.
        manager.treeDrawType.overrides.Add(new TreeOverrideOptions { prototype = new TreePrototypeSerializable { prefab = data.treePrototypes[0].prefab } });
        new GameObject("Programmatic Override Test").AddComponent<ProgrammaticOverrideTest>();

        // 320 frames of 0.1 s cover 32 s of game time; frames 1, 26, ..., 301 print, 13 reports in
        // all.
        for (int frame = 1; frame <= 320; frame++)
        {
            PlayerLoop.RunFrame(0.1f);
            if (frame % 25 == 1)
            {
                // Counts instances per mesh name by summing the matrix arrays of every draw the
                // camera received this frame.
                var drawn = indirectCamera.Camera.rendered.GroupBy(r => r.mesh.name)
                    .Select(g => g.Key + ": " + g.Sum(r => r.matrices.Length));
                Console.WriteLine($"t={Time.time,5:F1}s camera drew {string.Join(", ", drawn)}");
            }
        }
    }
}
