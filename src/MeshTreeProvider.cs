/*
 * Places tree instances procedurally over the meshes found among this object's children and hands
 * them to the indirect renderer. Child mesh filters are gathered, leaving out renderers of LOD
 * levels above zero. Their combined world bounds, widened by the largest prefab extent, form this
 * provider's bounds. On each load, triangle areas of each usable mesh are computed in a job. A
 * compute shader is then dispatched once per mesh and prefab to sample instance matrices with that
 * prefab's filters, noise and randomization, optionally weighted by painted densities. The
 * matrices read back feed the draw list and accumulate per prefab in bakedMatrices, from which box
 * colliders can be built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine.Rendering;
using Unity.Mathematics;
using UnityEngine.Experimental.Rendering;
using Unity.Burst;

namespace DraroTia.FoliageRendering
{
	/// <summary>
	/// Runs in edit mode too, so Update keeps the bounds in step while editing. A MeshSource
	/// sibling is required because mesh caching, paint data and tree prototypes all come from it.
	/// </summary>
	[AddComponentMenu("Foliage Renderer/Providers/Mesh Tree Provider")]
	[ExecuteAlways]
	[RequireComponent(typeof(MeshSource))]
    [HelpURL("https://assets.example/category/assets/")]
    public class MeshTreeProvider : IndirectTreeProvider, IMeshProvider
    {
        /// <summary>
        /// Rebuilt from child mesh filters by AutoGatherMeshes, so entries edited by hand are
        /// replaced on the next gather.
        /// </summary>
        [SerializeField]
        private List<MeshData> _meshSources = new List<MeshData>();
        /// <summary>
        /// Point-sampling compute shader shared by all instances, loaded from Resources the first
        /// time LoadUnloadDraws needs it.
        /// </summary>
        private static ComputeShader pointSampling;
        /// <summary>
        /// Weight noise uploaded for every dispatch; it is private and not serialized, so it stays
        /// at amplitude 1 and frequency 1.
        /// </summary>
        JobNoise _weightNoise = new JobNoise() { amplitude = 1, frequency = 1 };
        /// <summary>
        /// Single-element lists reused to upload one struct at a time through
        /// GraphicsBuffer.SetData without allocating a list per buffer; being static, they are
        /// shared by all instances.
        /// </summary>
        private static List<JobNoise> noiseTemp = new List<JobNoise>(1) { new JobNoise() };
        private static List<Filter> filterTemp = new List<Filter>(1) { new Filter() };
        private static List<Randomization> randomizationTemp = new List<Randomization>(1) { new Randomization() };
        /// <summary>
        /// Receives the append-buffer counter read back after each dispatch.
        /// </summary>
        private static int[] argCounter = new int[1];

        /// <summary>
        /// Index i here lines up with bakedMatrices[i], colliders[i] and painted density block i.
        /// </summary>
        [SerializeField]
        public List<GameObject> _prefabs = new List<GameObject>();

        [Tooltip("When enabled trees are placed according to vertex painted weights.")]
        [SerializeField] bool _painted = false;

        /// <summary>
        /// Filled during LoadUnloadDraws, registered with the renderer, then cleared.
        /// </summary>
        List<Draw> _drawList = new List<Draw>();
        /// <summary>
        /// Per-prefab settings matched to prefabs by Owner and created on demand in
        /// LoadUnloadDraws; HasFiltersForDetail indexes this list directly.
        /// </summary>
        [SerializeField]
        private List<ProceduralOptions> _proceduralOptions = new List<ProceduralOptions>();
        /// <summary>
        /// Per-prefab matrices accumulated over all mesh sources; kept after registration for
        /// collider generation, and disposed on the next load and in OnDisable.
        /// </summary>
        List<NativeList<Matrix4x4>> bakedMatrices = new List<NativeList<Matrix4x4>>();
        List<Transform[]> colliders = new List<Transform[]>();

        /// <summary>
        /// Hidden parent of all generated colliders; destroying it in ClearColliders removes them
        /// together.
        /// </summary>
        Transform _colliderParent = null;
        /// <summary>
        /// Scratch list shared by NeedsChildGather and AutoGatherMeshes; each clears it before use.
        /// </summary>
        List<MeshFilter> _workingFilterList = new List<MeshFilter>();

        MeshSource _meshSource;

        /// <summary>
        /// Looks up the required MeshSource once and caches it.
        /// </summary>
        private MeshSource MeshSource
        {
            get
            {
                if (this._meshSource == null)
                {
                    this._meshSource = this.GetComponent<MeshSource>();
                }
                return this._meshSource;
            }
        }

        public override TreePrototype[] TreePrototypeArray
        {
            get
            {
                return MeshSource.GetTreePrototypes();
            }
        }

        /// <summary>
        /// Requires both the base conditions and at least one gathered mesh source.
        /// </summary>
        protected override bool ShouldDraw
        {
            get
            {
                if (base.ShouldDraw)
                {
                    return this._meshSources != null && this._meshSources.Count > 0;
                }
                return false;
            }
        }

        /// <summary>
        /// Largest draw distance the manager reports among the prefabs, never below 0.1. Prefabs
        /// without draw data are ignored, and 0.1 is returned when no manager exists.
        /// </summary>
        protected override float MaxDistance
        {
            get
            {
                if (IndirectDrawManager.instance == null) // user scene without IndirectDrawManager (IE just screenshotting)
                {
                    return 0.1f;
                }
                
                Bounds b = IndirectProviderBase._DEFAULT_BOUNDS;
                DrawOptions op = null;
                float dist = 0.0f;
                float result = 0.1f;
                for (int i = 0; i < this._prefabs.Count; i++)
                {
                    if (IndirectDrawManager.instance.GetDrawData(DrawType.Tree, this._prefabs[i], out op, out dist, out b, null))
                    {
                        result = math.max(dist, result);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// True when this transform or any mesh source's transform has hasChanged set. On a change
        /// the bounds are rebuilt first if _updateOnTransformChanged is on. The flags stay set
        /// until ResetTransformChanges clears them.
        /// </summary>
        public override bool TransformChanged
        {
            get
            {
                var rv = base.TransformChanged;
                bool childrenTransformChanged = false;
                foreach (var ms in _meshSources)
                {
                    if (ms.transform != null)
                    {
                        if (ms.transform.hasChanged)
                        {
                            childrenTransformChanged = true;
                            break;
                        }
                    }
                }

                if (rv || childrenTransformChanged)
                {
                    if (_updateOnTransformChanged)
                    {
                        RebuildBounds();
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Re-gathers children and rebuilds bounds whenever the count of readable child meshes
        /// stops matching _meshSources, before the base update runs.
        /// </summary>
        protected override void Update()
        {
            if (NeedsChildGather ())
            {
                RebuildBounds();
            }
            base.Update();
        }

        /// <summary>
        /// Clears hasChanged on this transform and on every mesh source transform, the same set
        /// TransformChanged inspects.
        /// </summary>
        public override void ResetTransformChanges()
        {
            base.transform.hasChanged = false;
            foreach (var ms in _meshSources)
            {
                if (ms.transform != null)
                {
                    ms.transform.hasChanged = false;
                }
            }
        }

        /// <summary>
        /// Combined world bounds, written only by RebuildBounds; stays default until the first
        /// rebuild.
        /// </summary>
        Bounds _meshBounds;
        public override Bounds Bounds
        {
            get
            {
                return _meshBounds;
            }
        }

        /// <summary>
        /// Disposes every created baked list and drops the list; LoadUnloadDraws accepts the null
        /// and builds a new one.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            if (bakedMatrices != null)
            {
                foreach (var bm in bakedMatrices)
                {
                    if (bm.IsCreated)
                    {
                        bm.Dispose();
                    }
                }
                bakedMatrices = null;
            }
        }

        /// <summary>
        /// Largest single extent component among the prefabs' draw bounds, at least 0.1.
        /// RebuildBounds adds it as a margin so instances reaching past the mesh surface stay
        /// inside the bounds.
        /// </summary>
        float MaxDetailExtent
        {
            get
            {
                Bounds b = IndirectProviderBase._DEFAULT_BOUNDS;
                DrawOptions op = null;
                float dist = 0.0f;
                float result = 0.1f;
                for (int i = 0; i < this._prefabs.Count; i++)
                {
                    if (IndirectDrawManager.instance.GetDrawData(DrawType.Tree, this._prefabs[i], out op, out dist, out b, null))
                    {
                        result = math.max(math.max(math.max(b.extents.x, b.extents.y), b.extents.z), result);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Re-gathers mesh sources, then starts from the first one's world bounds and encapsulates
        /// each of the others. With no meshes the bounds become a zero-size box at the origin.
        /// </summary>
        void RebuildBounds()
        {
            AutoGatherMeshes();
            if (_meshSources == null || _meshSources.Count == 0)
            {
                _meshBounds = new Bounds();
                return; 
            }

            MeshData meshData = _meshSources[0];
            Bounds meshBounds = MeshUtil.TransformBounds(meshData.mesh.bounds, meshData.transform);
            int count = _meshSources.Count;
            if (count > 1)
            {
                for (int index = 1; index < count; ++index)
                {
                    meshData = _meshSources[index];
                    meshBounds.Encapsulate(MeshUtil.TransformBounds(meshData.mesh.bounds, meshData.transform));
                }
            }

            // add leaf margin
            var meshMargin = MaxDetailExtent;
            // Example: combined extents (5, 2, 5) with a margin of 3 become (8, 5, 8), so the box
            // grows by the margin on every side.
            var extents = meshBounds.extents;
            extents.x += meshMargin;
            extents.y += meshMargin;
            extents.z += meshMargin;
            meshBounds.extents = extents;
            _meshBounds = meshBounds;
        }

        /// <summary>
        /// Rebuilds all instance matrices from scratch and registers them. Old baked lists are
        /// disposed first, and one placeholder per prefab keeps indices matching _prefabs. Each
        /// usable mesh source is then sampled once per prefab on the GPU and the results are read
        /// back synchronously. Last, the draw list is registered and colliders are regenerated.
        /// Returns early, leaving existing data untouched, when nothing should draw or there are no
        /// prefabs.
        /// </summary>
        public override void LoadUnloadDraws(bool skipDistanceCheck = false, MaterialPropertyBlock sharedBlock = null)
        {
            if (!this.ShouldDraw || _prefabs == null || _prefabs.Count == 0)
            {
                return;
            }

            // _isRefreshing brackets the whole rebuild and is reset at the end.
            _isRefreshing = true;
            IncrementDrawState();

            if (bakedMatrices != null)
            {
                foreach (var bm in bakedMatrices)
                {
                    if (bm.IsCreated)
                    {
                        bm.Dispose();
                    }
                }
                bakedMatrices = null;
            }
            bakedMatrices = new List<NativeList<Matrix4x4>>();

            // Placeholders are default, uncreated lists; a real list is allocated only when a
            // prefab gets output, which the IsCreated check further down relies on.
            for (int i = 0; i < _prefabs.Count; i++)
            {
                bakedMatrices.Add(new NativeList<Matrix4x4>());
            }

            // Collects every per-mesh result list so all of them can be disposed after
            // registration.
            List<NativeList<Matrix4x4>> matrices = new List<NativeList<Matrix4x4>>();

            foreach (var ms in _meshSources)
            {
                // Sources with no mesh or transform, or whose mesh is not CPU-readable, are
                // skipped; only the last case logs a warning.
                if (ms == null)
                {
                    continue;
                }

                if (ms.mesh == null)
                {
                    continue;
                }

                if (ms.transform == null)
                {
                    continue;
                }

                if (ms.mesh.isReadable == false)
                {
                    Debug.LogWarning("Mesh " + ms + " is not readable, skipping..");
                    continue;
                }

                // Mesh data comes from the MeshSource cache, and paint data is looked up by this
                // provider and the source transform. Painting is possible only when that data has
                // a created treeDensities array.
                MeshCache cache = MeshSource.FindOrCacheMesh(ms.mesh);
                PaintData paintData = MeshSource.GetPaintData(this, ms.transform);
                bool hasDensityMask = paintData?.treeDensities.IsCreated ?? false;
                // it should be safe to assume that all of the arrays have the same length...
                var vertices = cache.vertices;
                var indices = cache.triangles;
                var normals = cache.normals;
                // The area job fills totalArea and the per-triangle areas and intervals, one entry
                // per three indices. It is completed at once so totalArea[0] can be read; only
                // intervals is kept, for the shader.
                var totalArea = new NativeArray<float>(1, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                var areas = new NativeArray<float>(indices.Length / 3, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                var intervals = new NativeArray<float>(indices.Length / 3, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
                var areasJob = new IMeshProvider.CalculateAreasAndIntervalsJob()
                {
                    areas = areas,
                    intervals = intervals,
                    triangles = indices,
                    vertices = vertices,
                    totalArea = totalArea
                };
                var areasJobHandle = areasJob.Schedule();
                areasJobHandle.Complete();
                var area = totalArea[0];
                totalArea.Dispose();
                areas.Dispose();

                // One float per vertex, reused by every prefab for this mesh, each loading its own
                // slice of painted densities.
                var weightsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, cache.vertices.Length, sizeof(float));
                for (int i = 0; i < _prefabs.Count; i++)
                {
                    // Options are found by comparing Owner with the prefab. Missing ones are
                    // created and added to the serialized list, so they persist for later loads.
                    if (_proceduralOptions == null)
                    {
                        _proceduralOptions = new List<ProceduralOptions>();
                    }
                    ProceduralOptions op = null;
                    foreach (var p2 in _proceduralOptions)
                    {
                        if (p2.Owner == _prefabs[i])
                        {
                            op = p2;
                            break;
                        }
                    }
                    if (op == null)
                    {
                        op = new ProceduralOptions(_prefabs[i]);
                        _proceduralOptions.Add(op);
                    }
                    var rand = op.Randomization;
                    var ft = op.FilterSet;

                    // Target sample count from density times total mesh area, truncated; density 1
                    // on 1000 units of area gives 1000.
                    int pointCount = (int)(op.density * area);
                    {
                        // The scale factor is the square root of the product of the transform's
                        // three axis lengths. With axis lengths 2, 2, 2: the product is 8 and its
                        // root about 2.83, so 1000 points become round(2828.4) = 2828, and integer
                        // division by 50 gives 56. When this reaches zero the prefab is skipped
                        // for this mesh and gets no draw entry from it.
                        var scale = ms.transform.localToWorldMatrix.GetColumn(0).magnitude * ms.transform.localToWorldMatrix.GetColumn(1).magnitude * ms.transform.localToWorldMatrix.GetColumn(2).magnitude;

                        scale = math.sqrt(scale);
                        int maxCount = (int)math.round(pointCount * scale);
                        maxCount /= 50;
                        if (maxCount == 0)
                        {
                            continue;
                        }

                        if (pointSampling == null)
                        {
                            pointSampling = Resources.Load<ComputeShader>("FRMDMeshPointFilter");
                        }

                        // Append buffer of maxCount entries of 16 floats, one 4x4 matrix each. Its
                        // counter is reset to 0 so the count copied after the dispatch covers only
                        // this dispatch.
                        var output = new GraphicsBuffer(GraphicsBuffer.Target.Append, maxCount, sizeof(float) * 16);

                        output.SetCounterValue(0);

                        // Filters, randomization and noise settings go up as one-element
                        // structured buffers, alongside the mesh's vertices, normals, indices and
                        // intervals.
                        var heightFilter = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Filter.SizeOf());
                        var slopeFilter = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Filter.SizeOf());
                        var angleFilter = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Filter.SizeOf());
                        var randomization = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Randomization.SizeOf());

                        var localVertsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, vertices.Length, sizeof(float) * 3);
                        var normalsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, normals.Length, sizeof(float) * 3);
                        var indicesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, indices.Length, sizeof(int));
                        var intervalsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, intervals.Length, sizeof(float));
                        var weightNoiseBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, JobNoise.SizeOf());
                        var heightNoiseBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, JobNoise.SizeOf());
                        var slopeNoiseBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, JobNoise.SizeOf());
                        var angleNoiseBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, JobNoise.SizeOf());

                        // Each SetData copies the current temp entry, so noiseTemp[0] can be
                        // overwritten between uploads.
                        noiseTemp[0] = _weightNoise;
                        weightNoiseBuffer.SetData(noiseTemp);

                        noiseTemp[0] = ft.slopeNoise;
                        slopeNoiseBuffer.SetData(noiseTemp);

                        noiseTemp[0] = ft.angleNoise;
                        angleNoiseBuffer.SetData(noiseTemp);

                        noiseTemp[0] = ft.heightNoise;
                        heightNoiseBuffer.SetData(noiseTemp);


                        filterTemp[0] = ft.heightFilter;
                        heightFilter.SetData(filterTemp);

                        filterTemp[0] = ft.slopeFilter;
                        slopeFilter.SetData(filterTemp);

                        filterTemp[0] = ft.angleFilter;
                        angleFilter.SetData(filterTemp);

                        randomizationTemp[0] = rand;
                        randomization.SetData(randomizationTemp);

                        localVertsBuffer.SetData(vertices);
                        normalsBuffer.SetData(normals);
                        indicesBuffer.SetData(indices);
                        intervalsBuffer.SetData(intervals);

                        // Kernel and all bindings are set again for every dispatch because the
                        // compute shader object is static and shared.
                        int kernel = pointSampling.FindKernel("CSMain");

                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._results, output);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._heightFilter, heightFilter);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._slopeFilter, slopeFilter);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._angleFilter, angleFilter);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._randomization, randomization);

                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._weightNoise, weightNoiseBuffer);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._heightNoise, heightNoiseBuffer);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._slopeNoise, slopeNoiseBuffer);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._angleNoise, angleNoiseBuffer);

                        pointSampling.SetMatrix(ShaderPrototypeIDs._localToWorld, ms.transform.localToWorldMatrix);
                        // The inverse transpose of the local-to-world matrix is the standard
                        // matrix for carrying normals to world space under non-uniform scale.
                        pointSampling.SetMatrix(ShaderPrototypeIDs._inverseTransposeLocalToWorld, ms.transform.localToWorldMatrix.inverse.transpose);
                        // Overwritten with 0 below when painting is on but this prefab has no
                        // density block.
                        pointSampling.SetFloat(ShaderPrototypeIDs._weight, op.weight);
                        pointSampling.SetInt(ShaderPrototypeIDs._seed, op.seed);

                        pointSampling.SetInt(ShaderPrototypeIDs._intervalsLength, intervals.Length);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._localVertices, localVertsBuffer);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._localNormals, normalsBuffer);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._triangles, indicesBuffer);
                        pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._intervals, intervalsBuffer);
                        pointSampling.SetInt(ShaderPrototypeIDs._maxCount, maxCount);


                        // Clearing keywords first keeps _PAINTED from an earlier prefab or mesh
                        // off unless it is enabled again below.
                        pointSampling.enabledKeywords = null;
                        bool localUsePainting = false;
                        if (hasDensityMask && _painted)
                        {
                            // Densities are stored as consecutive per-prefab blocks, each one
                            // vertex count long, so prefab i's block starts at vertices.Length *
                            // i. With 100 vertices, prefab 2 reads entries 200 to 299 and is used
                            // only if the array is longer than 200.
                            if ((vertices.Length * i) < paintData.treeDensities.Length)
                            {
                                localUsePainting = true;
                                weightsBuffer.SetData(paintData.treeDensities, vertices.Length * i, 0, vertices.Length);
                            }
                        }

                        // Painting mode turns on whenever a mask exists and _painted is set, even
                        // for a prefab without its own block; such a prefab then gets weight 0.
                        if (hasDensityMask && _painted)
                        {
                            pointSampling.EnableKeyword("_PAINTED");
                            pointSampling.SetBuffer(kernel, ShaderPrototypeIDs._weights, weightsBuffer);
                            pointSampling.SetInt(ShaderPrototypeIDs._paintId, i);
                            pointSampling.SetInt(ShaderPrototypeIDs._paintLength, weightsBuffer.count);
                            if (!localUsePainting)
                            {
                                pointSampling.SetFloat(ShaderPrototypeIDs._weight, 0.0f);
                            }
                        }

                        // One thread group per 256 samples, rounded up: 56 samples give 1 group,
                        // 300 give 2.
                        int threadGroupsX = (int)math.ceil(maxCount / 256.0f);
                        pointSampling.Dispatch(kernel, threadGroupsX, 1, 1);

                        // fetch output.
                        var countBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, 1, sizeof(int));
                        // Copies the append counter into a raw buffer and reads it on the CPU;
                        // GetData blocks until the value is available.
                        GraphicsBuffer.CopyCount(output, countBuffer, 0);
                        countBuffer.GetData(argCounter);
                        int outputCount = argCounter[0];

                        // Clamped so the readback never asks for more matrices than the output
                        // buffer holds.
                        outputCount = math.min(outputCount, maxCount);
                        countBuffer.Dispose();

                        // matrixData is only a readback target and is disposed right after;
                        // bakedMatrixData lives until the cleanup after registration.
                        NativeArray<Matrix4x4> matrixData = new NativeArray<Matrix4x4>(outputCount, Allocator.Persistent);
                        NativeList<Matrix4x4> bakedMatrixData = new NativeList<Matrix4x4>(outputCount, Allocator.Persistent);
                        if (outputCount > 0)
                        {
                            // Readback size in bytes is count times 64, which is 16 floats of 4
                            // bytes each; WaitForCompletion makes it synchronous.
                            AsyncGPUReadback.RequestIntoNativeArray(ref matrixData, output, outputCount * 16 * sizeof(float), 0).WaitForCompletion();
                            bakedMatrixData.CopyFrom(ref matrixData);
                        }
                        matrixData.Dispose();

                        // release all the buffers
                        output.Dispose();

                        heightFilter.Dispose();
                        angleFilter.Dispose();
                        slopeFilter.Dispose();
                        randomization.Dispose();

                        localVertsBuffer.Dispose();
                        normalsBuffer.Dispose();
                        indicesBuffer.Dispose();
                        intervalsBuffer.Dispose();

                        weightNoiseBuffer.Dispose();
                        heightNoiseBuffer.Dispose();
                        slopeNoiseBuffer.Dispose();
                        angleNoiseBuffer.Dispose();


                        // setup drawlist
                        Bounds meshBounds = ms.mesh.bounds;
                        Vector3 center = ms.transform.TransformPoint(meshBounds.center);
                        Vector3 worldSize = Vector3.Scale(meshBounds.extents, ms.transform.lossyScale);
                        // Culling range is the mesh's world-scaled size plus its local extents
                        // times the larger of the X and Y maximum scales. With world and local
                        // extents (5, 1, 5) and a maximum scale of 2, the size is (10, 2, 10) +
                        // (10, 2, 10) = (20, 4, 20).
                        Bounds rangeBounds = new Bounds(center, worldSize * 2 + ms.mesh.bounds.extents * math.max(rand.scaleRangeX.y, rand.scaleRangeY.y));

                        Bounds b = IndirectProviderBase._DEFAULT_BOUNDS;
                        DrawOptions drawOptions = null;
                        float drawDistance = 0.0f;

                        // Prefabs without manager draw data get manual 100-unit draw and shadow
                        // distances; otherwise the working distance is taken from the manager.
                        if (!IndirectDrawManager.instance.GetDrawData(DrawType.Tree, _prefabs[i], out drawOptions, out drawDistance, out b, null))
                        {
                            drawOptions = new DrawOptions()
                            {
                                distanceMode = DrawOptions.DistanceMode.Manual,
                                shadowDistanceMode = DrawOptions.DistanceMode.Manual,
                                maxDrawDistance = 100,
                                shadowDistance = 100,
                                maxDistanceWorking = 100
                            };
                        }
                        else
                        {
                            drawOptions.maxDistanceWorking = drawDistance;
                        }
                        drawOptions.shadowDistance = GetTreeShadowDistance(drawOptions, IndirectDrawManager.instance.treeDrawType.drawOptions);
                        // Clip height comes from this provider's combined bounds, not from this
                        // mesh alone.
                        drawOptions.worldYClipHeight = Bounds.min.y;
                        Draw.AddToDrawList(_prefabs[i], _drawList, bakedMatrixData, new RenderParams() { matProps = sharedBlock }, rangeBounds, drawOptions, Matrix4x4.identity);

                        // setup bakedMatrices buffer
                        NativeList<Matrix4x4> bm = bakedMatrices[i];
                        // NativeList is a struct, so after a placeholder is replaced the element
                        // is read into bm again before appending. Results from every mesh source
                        // accumulate in the same per-prefab list.
                        if (!bm.IsCreated)
                        {
                            bakedMatrices[i] = new NativeList<Matrix4x4>(outputCount, Allocator.Persistent);
                        }
                        bm = bakedMatrices[i];
                        bm.AddRange(bakedMatrixData);

                        // The per-mesh list is kept only until after registration; bakedMatrices
                        // holds its own copy of the data.
                        matrices.Add(bakedMatrixData);
                    }
                }
                // Released once per mesh source, after every prefab has used them.
                intervals.Dispose();
                weightsBuffer.Dispose();
            }


            // send to renderer
            IndirectDrawManager.EnsureExists();
            // The draw list is registered only if a renderer instance exists; either way it is
            // cleared below.
            if (IndirectRenderer.hasInstance)
            {
                IndirectRenderer.instance.Register(this.ID, _drawList);
            }

            // cleanup
            foreach (var m in matrices)
            {
                m.Dispose();
            }
            matrices.Clear();
            matrices = null;
            _drawList.Clear();


            // ClearColliders resets _hasColliders to false, so whenever _generateCollidersOnStart
            // is set, colliders are rebuilt from the new baked matrices.
            ClearColliders();
            if (_generateCollidersOnStart)
            {
                if (_hasColliders == false)
                {
                    GenerateColliders();
                    _hasColliders = true;
                }
            }

            _isRefreshing = false;
        }

        /// <summary>
        /// Appends every filter to the scratch list without clearing it; callers clear first.
        /// </summary>
        void PopulateWorkingList(MeshFilter[] array)
        {
            int arrayLen = array.Length;
            for (int i = 0; i < arrayLen; i++)
            {
                _workingFilterList.Add(array[i]);
            }
        }

        /// <summary>
        /// Applies the gathering rules of AutoGatherMeshes but only counts the result. Child
        /// filters are taken, minus those on renderers in LOD levels 1 and up; filters outside any
        /// LOD group count normally. Only filters with a readable shared mesh are counted. A count
        /// different from _meshSources.Count makes Update re-gather.
        /// </summary>
        bool NeedsChildGather()
        {
            int count = 0;
            _workingFilterList.Clear();
            LODGroup[] lodGroups = GetComponentsInChildren<LODGroup>();
            MeshFilter[] arr = GetComponentsInChildren<MeshFilter>();
            PopulateWorkingList(arr);
            foreach (var lg in lodGroups)
            {
                var lods = lg.GetLODs();
                int lodsLength = lods.Length;
                for (int i = 1; i < lodsLength; i++) // assume zero is highest detail and 'source', we want to shadow caster proxies
                {
                    var lod = lods[i];
                    foreach (var rend in lod.renderers)
                    {
                        var filter = rend.GetComponent<MeshFilter>();
                        if (filter != null)
                        {
                            _workingFilterList.Remove(filter);
                        }
                    }
                }
            }

            foreach (var wf in _workingFilterList)
            {
                if (wf.sharedMesh != null)
                {
                    if (wf.sharedMesh.isReadable)
                    {
                        count++;
                    }
                }
            }
            return (count != _meshSources.Count);
        }

        /// <summary>
        /// Rebuilds _meshSources from scratch from all child mesh filters, including this object's
        /// own. Filters on renderers in LOD levels above zero are removed, and each remaining
        /// filter with a shared mesh is kept. Unlike NeedsChildGather it does not require readable
        /// meshes; LoadUnloadDraws skips those later. Entries equal to one already added are not
        /// added twice.
        /// </summary>
        public void AutoGatherMeshes()
        {
            _workingFilterList.Clear();
            _meshSources.Clear();
            LODGroup[] lodGroups = GetComponentsInChildren<LODGroup>();
            MeshFilter[] arr = GetComponentsInChildren<MeshFilter>();
            PopulateWorkingList(arr);

            foreach (var lg in lodGroups)
            {
                var lods = lg.GetLODs();
                int lodsLength = lods.Length;
                for (int i = 1; i < lodsLength; i++) // assume zero is highest detail and 'source', we want to shadow caster proxies
                {
                    var lod = lods[i];
                    foreach (var rend in lod.renderers)
                    {
                        var filter = rend.GetComponent<MeshFilter>();
                        if (filter != null)
                        {
                            _workingFilterList.Remove(filter);
                        }
                    }
                }
            }

            foreach (var wf in _workingFilterList)
            {
                var b = new MeshData()
                {
                    mesh = wf.sharedMesh,
                    transform = wf.transform
                };
                if (b.mesh != null && !_meshSources.Contains(b))
                {
                    _meshSources.Add(b);
                }
            }
        }

        /// <summary>
        /// id indexes _proceduralOptions directly, not _prefabs; an out-of-range id throws. True
        /// when any of the height, angle or slope filters has enabled set to 1.
        /// </summary>
        public bool HasFiltersForDetail(int id)
        {
            var op = _proceduralOptions[id];
            var fs = op.FilterSet;
            return (fs.heightFilter.enabled == 1 || fs.angleFilter.enabled == 1 || fs.slopeFilter.enabled == 1);
        }

        /// <summary>
        /// Creates one BoxCollider object per baked matrix of each prefab whose hierarchy holds a
        /// BoxCollider, copying its center and size. colliders gets one array per prefab, sized to
        /// the baked count; its entries stay null for prefabs without a collider.
        /// </summary>
        void GenerateColliders()
        {
            Debug.Log("Generating Colliders");
            if (_colliderParent == null)
            {
                GameObject p = new GameObject();
                _colliderParent = p.transform;
                _colliderParent.transform.parent = this.transform;
                _colliderParent.transform.localPosition = Vector3.zero;
                p.name = "Colliders";
            }

            // The hide flag is applied again even when the parent already exists.
            _colliderParent.gameObject.hideFlags = HideFlags.HideInHierarchy;


            colliders = new List<Transform[]>();
            for (int i = 0; i < _prefabs.Count; i++)
            {
                NativeList<Matrix4x4> mat = bakedMatrices[i];
                Transform[] trs = new Transform[mat.IsCreated ? mat.Length : 0];
                colliders.Add(trs);

                BoxCollider col = _prefabs[i].gameObject.GetComponentInChildren<BoxCollider>();
                if (col != null && mat.IsCreated)
                {
                    for (int j = 0; j < mat.Length; j++)
                    {
                        Matrix4x4 m = mat[j];

                        GameObject go = new GameObject();
                        go.name = "Collider_" + col.gameObject.name;

                        BoxCollider ncol = go.AddComponent<BoxCollider>();

                        ncol.center = col.center;
                        ncol.size = col.size;

                        // Position is the matrix's translation column, scale the lengths of its
                        // three axis columns, rotation the matrix's rotation. These are set before
                        // parenting, and Unity keeps the world pose when parent is assigned, so
                        // each collider ends up at its matrix's world placement.
                        go.transform.localPosition = m.GetColumn(3);
                        go.transform.localScale = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);

                        go.transform.localRotation = m.rotation;

                        trs[j] = go.transform;
                        go.transform.parent = _colliderParent;
                    }

                }

            }
        }

        /// <summary>
        /// Destroying the parent removes all generated colliders with it; Unity's Destroy takes
        /// effect at the end of the frame.
        /// </summary>
        void ClearColliders()
        {
            if (_colliderParent != null)
            {
                Destroy(_colliderParent.gameObject);
                _colliderParent = null;
            }
            colliders = null;
            _hasColliders = false;
        }
    }
}
