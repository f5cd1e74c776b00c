/*
 * Turns per-cell detail placements into draw matrices and hands them to instanced drawing. Each
 * refresh walks the cells and drops any that streaming says to unload. For each newly visible
 * cell, it asks subclass hooks for every prototype's placements, schedules a Burst job that builds
 * one matrix per placement, and records that job in a layer holder. Only after all cells are
 * scheduled are the jobs completed, their temporary arrays released and the matrices added to each
 * cell's draw entries, so jobs for different cells run at the same time. The counters and the
 * shared property block last for one refresh.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;



namespace DraroTia.FoliageRendering
{
    ////////////////////////////
    // Provider Implementation
    public class IndirectDetailProvider : IndirectCellSystemProvider, IDetailProvider
    {
        // direct ocommpile, no allocations happening here
        [BurstCompile]
        struct ExtractDrawMatrixListDetails : IJobParallelFor
        {
            [ReadOnly] public float3 sourcePosition;
            [ReadOnly] public float align;
            [ReadOnly] public NativeArray<DetailInstanceTransform> instances;
            [ReadOnly] public NativeArray<Vector3> normals;
            [WriteOnly] public NativeList<Matrix4x4>.ParallelWriter output;
            /// <summary>
            /// Each index writes exactly one matrix, and the output list was created with capacity
            /// equal to the instance count, so AddNoResize cannot run out of room; matrix order
            /// across threads is not guaranteed.
            /// </summary>
            public void Execute(int i)
            {
                var toRender = instances[i];
                float3 offset = sourcePosition;
                offset.x += toRender.posX;
                offset.y += toRender.posY;
                offset.z += toRender.posZ;

                // Starts from a spin about the up axis only; the ground tilt is applied on top of
                // it.
                var orientation = Quaternion.Euler(0, toRender.rotationY * Mathf.Rad2Deg, 0);
                // An align of 0 keeps plants upright and 1 points them along the normal. At 0.5
                // the target up vector sits halfway between world up and the normal, e.g. a normal
                // of (1,0,0) gives (0.5,0.5,0).
                if (align > 0)
                {
                    orientation = Quaternion.FromToRotation(Vector3.up, math.lerp((float3)Vector3.up, normals[i], align)) * orientation;
                }

                // scaleXZ is used on both horizontal axes, so the footprint stays uniform and only
                // the height scales separately.
                Matrix4x4 mtx = Matrix4x4.TRS(
                    new Vector3(offset.x, offset.y, offset.z),
                    orientation,
                    new Vector3(toRender.scaleXZ, toRender.scaleY, toRender.scaleXZ)
                    );
                output.AddNoResize(mtx);
            }
        }

        /// <summary>
        /// Holds everything one prototype in one cell needs between scheduling and submission;
        /// array and normals are temporary and are freed after the job completes.
        /// </summary>
        protected class DetailJobHolder
        {
            public NativeArray<DetailInstanceTransform> array;
            public NativeArray<Vector3> normals;
            public JobHandle handle;
            public GameObject proto;
            public DrawOptions drawOption;
            public RenderParams renderParams;
            public Bounds bounds;
            public CellSystem.CellLoader loader;
            public NativeList<Matrix4x4> mtxs;
        }
        /// <summary>
        /// Groups the prototype jobs of one cell with that cell's loader.
        /// </summary>
        protected class LayerJobHolder
        {
            public CellSystem.CellLoader loader;
            public List<DetailJobHolder> jobHolders = new List<DetailJobHolder>(8);
        }

        protected List<LayerJobHolder> detailJobs = new List<LayerJobHolder>(64);
        /// <summary>
        /// These counts reset on every refresh; loading and unloading decide whether visible cells
        /// are recombined at the end.
        /// </summary>
        protected int loaded = 0;
        protected int loading = 0;
        protected int unloading = 0;
        protected List<Draw> tempDetailDraws = new List<Draw>(1);

        public virtual DetailPrototype[] DetailPrototypeArray
        {
            get { return null; }
        }

        /// <summary>
        /// The default returns no placements, so no job is scheduled for any cell, and bounds falls
        /// back to the provider's bounds.
        /// </summary>
        protected virtual DetailInstanceTransform[] GetDetailTransforms(int x, int y, int z, int layer, float density, out Bounds bounds)        
        {
            bounds = this.Bounds;
            return new DetailInstanceTransform[0];
        }

        protected virtual Terrain DrawOptionsTerrain
        {
            get { return null; }
        }
        protected virtual float DefaultDetailDensity
        {
            get { return 1f; }
        }

        /// <summary>
        /// Gives the bottom face of the bounds measured from the transform height, e.g. a transform
        /// y of 10 with extents.y 3 gives 7; this is used as the world Y clip for every prototype.
        /// </summary>
        protected virtual float YClipHeight
        {
            get { return this.transform.position.y - Bounds.extents.y; }
        }

        protected virtual float3 Size
        {
            get { return Bounds.size; }
        }
        /// <summary>
        /// Per-axis reciprocal of the size, e.g. a size of (100,20,100) gives (0.01,0.05,0.01); a
        /// zero axis yields infinity.
        /// </summary>
        protected virtual float3 NormalizedPositionScalar
        {
            get { return 1f / Size; }
        }

        protected virtual float GetDetailDrawDistance(DrawOptions detailOptions, DrawOptions defaultOptions)
        {
            return detailOptions.GetMaxDrawDistance(defaultOptions, null, DrawOptions.TerrainDistance.Detail);
        }
        
        protected virtual float GetDetailShadowDistance(DrawOptions detailOptions, DrawOptions defaultOptions)
        {
            return detailOptions.GetMaxShadowDistance(defaultOptions, null);
        }
        protected virtual Vector3 GetNormalForPosition(int index, DetailInstanceTransform detail, float3 scalar)
        {
            return Vector3.up;
        }

        /////////////////////////////////
        // Main Draw Call
        public override void LoadUnloadDraws(bool skipDistanceCheck = false, MaterialPropertyBlock sharedBlock = null)
        {
            if (!ShouldDraw)
                return;

            _isRefreshing = true;
            IncrementDrawState();
            var defaultOptions = IndirectDrawManager.instance.detailDrawType.drawOptions;
            loaded = 0;
            loading = 0;
            unloading = 0;

            int xs = CellPatchXCount;
            int ys = CellPatchYCount;
            int zs = CellPatchZCount;
            float defaultDensity = IndirectDrawManager.instance.detailDrawType.drawOptions.density;
            // Updates which cells are visible or need unloading for the current camera; a true
            // result forces the combine step at the end even when no cell changed.
            bool combine = CellSystem.ComputeCellVisibility(IndirectRenderer.instance.CameraData, MaxDistance, UnloadDistance);
            CachingMode cachingMode = IndirectDrawManager.instance.detailDrawType.cachingMode;
            var renderParams = new RenderParams();
            renderParams.layer = this.ObjectLayer;
            detailJobs.Clear();
            MaterialPropertyBlock useBlock = sharedBlock;
            if (CellSystem.cells.IsCreated)
            {
                var prototypes = DetailPrototypeArray;
                int len = prototypes.Length;
                float density = DefaultDetailDensity;
                float YClip = YClipHeight;
                var worldObjectPosition = Position;
                // The first half of the cells array holds one centre a cell; the second half
                // holds their extents.
                for (int i = 0; i < CellSystem.cells.Length / 2; i++)
                {
                    bool vis = CellSystem.IsPotentiallyVisible(i);
                    var unload = CellSystem.NeedUnload(i);

                    var loader = CellSystem.cellLoaders[i];
                    if (loader != null)
                    {
                        // Streaming drops loaded cells that are past the unload distance. AtLoad
                        // mode loads every cell regardless of visibility and never unloads here.
                        if (cachingMode == CachingMode.Streaming && unload && loader.loaded)
                        {
                            loader.Dispose();
                            unloading++;
                        }
                        else if ((cachingMode == CachingMode.AtLoad || vis) && loader.loaded == false)
                        {
                            // The cell is marked loaded before any job exists, so the load branch
                            // skips it on later refreshes even if all its prototypes yield
                            // nothing.
                            loader.loaded = true;
                            loading++;
                            var layer = new LayerJobHolder { loader = loader };
                            detailJobs.Add(layer);
                            for (int j = 0; j < len; j++)
                            {
                                var proto = prototypes[j];
                                var objectBounds = _DEFAULT_BOUNDS;
                                DrawOptions detailO = null;
                                float radius;
                                // Prototypes without draw data are skipped for this cell.
                                if (IndirectDrawManager.instance.GetDrawData(DrawType.Detail, proto.prototype, out detailO, out radius, out objectBounds, DrawOptionsTerrain))
                                {                                    
                                    detailO.maxDistanceWorking = radius;
                                    Bounds b = _DEFAULT_BOUNDS;
                                    // The index decodes with x fastest, then y, then z, e.g. xs 4,
                                    // ys 2, zs 3 and i 13 give x 1, y 1, z 1.
                                    int x = i % xs;
                                    int y = (i / xs) % ys;
                                    int z = (i / (xs * ys)) % zs;
                                    // The smallest of the prototype, global and provider densities
                                    // wins, e.g. 0.8, 0.5 and 1 give 0.5.
                                    float den = math.min(math.min(detailO.density, defaultDensity), density);

                                    var detailTransforms = GetDetailTransforms(x, y, z, j, den, out b);
                                    if (detailTransforms != null && detailTransforms.Length > 0)
                                    {
                                        detailO.maxDistanceWorking = GetDetailDrawDistance(detailO, defaultOptions);
                                        detailO.shadowDistance = GetDetailShadowDistance(detailO, defaultOptions);

                                        // YClip optimization
                                        detailO.useWorldYClip = true;
                                        detailO.worldYClipHeight = YClip;

                                        // Persistent because the matrices outlive this call: they
                                        // go into Draw.AddToDrawList and are never disposed in
                                        // this class.
                                        NativeList<Matrix4x4> mtxs = new NativeList<Matrix4x4>(detailTransforms.Length, Allocator.Persistent);


                                        // This TempJob copy is disposed in SubmitLayerHolderDraws
                                        // once the job has completed.
                                        var arr = new NativeArray<DetailInstanceTransform>(detailTransforms, Allocator.TempJob);
                                        var extractDrawMtxListJob = new ExtractDrawMatrixListDetails
                                        {
                                            instances = arr,
                                            output = mtxs.AsParallelWriter(),
                                            sourcePosition = worldObjectPosition
                                        };
                                        // One property block is created on demand and shared by
                                        // every draw in this refresh.
                                        if (useBlock == null)
                                            useBlock = new MaterialPropertyBlock();
                                        renderParams.matProps = useBlock;

                                        b.center += worldObjectPosition;
                                        // Extents grow by one and a half times the prototype's own
                                        // extents, e.g. extents of (0.5,1,0.5) add
                                        // (0.75,1.5,0.75).
                                        b.extents += objectBounds.extents * 1.5f;   // whole detail things can stick out a bit

                                        float alignment = proto.alignToGround;

                                        DetailJobHolder jh = ConstructDetailJobHolder(proto, detailTransforms, arr, mtxs, b, loader, renderParams, detailO, proto.prototype, alignment);


                                       
                                        // Zero-filled. When alignToGround is not positive the
                                        // normals stay zero, and the job never reads them because
                                        // it only uses normals when align is above 0.
                                        var normals = new NativeArray<Vector3>(detailTransforms.Length, Allocator.TempJob, NativeArrayOptions.ClearMemory);
                                        if (proto.alignToGround > 0)
                                        {
                                            float3 sc = NormalizedPositionScalar;
                                            for (int n = 0; n < detailTransforms.Length; n++)
                                            {
                                                var detail = detailTransforms[n];
                                                normals[n] = GetNormalForPosition(n, detail, sc);
                                            }
                                        }
                                        extractDrawMtxListJob.normals = normals;
                                        extractDrawMtxListJob.align = proto.alignToGround;
                                        jh.normals = normals;
                                        // Not completed here; batches of 1024 instances run on
                                        // worker threads while the loop goes on scheduling other
                                        // cells.
                                        var handle = extractDrawMtxListJob.Schedule(detailTransforms.Length, 1024);
                                        jh.handle = handle;
                                        layer.jobHolders.Add(jh);
                                        
                                        
                                    }
                                }
                            }
                        }
                        if (loader.loaded)
                            loaded++;
                    }
                }
            }

            SubmitLayerHolderDraws(useBlock, renderParams);
            detailJobs.Clear();
            // Recombines only when some cell loaded or unloaded, or when the visibility pass asked
            // for it.
            if ((loading > 0 || unloading > 0) || combine)
            {
                CellSystem.CombineVisibleAndDraw(IndirectRenderer.instance.CameraData, MaxDistance);                
            }

            _isRefreshing = false;
        }

        protected virtual DetailJobHolder ConstructDetailJobHolder(DetailPrototype proto,
            DetailInstanceTransform[] details,
            NativeArray<DetailInstanceTransform> detailArray,
            NativeList<Matrix4x4> mtxs,
            Bounds bounds,
            CellSystem.CellLoader loader,
            RenderParams rp,
            DrawOptions detailO,
            GameObject prototype,
            float alignment = 0)
        {
            var jh = new DetailJobHolder();
            jh.array = detailArray;
            // An enabled override mesh replaces the prototype object, both for drawing and as the
            // param set key.
            jh.proto = detailO.overrideMeshToggle && detailO.overrideMesh != null ? detailO.overrideMesh : prototype;
            jh.drawOption = detailO;
            jh.renderParams = rp;
            jh.bounds = bounds;
            jh.loader = loader;
            jh.mtxs = mtxs;
            return jh;
        }

        protected virtual void SubmitLayerHolderDraws(MaterialPropertyBlock mpb, RenderParams rp)
        {

            foreach (var holder in detailJobs)
            {
                foreach (var j in holder.jobHolders)
                {
                    // The job must complete before its inputs are disposed, because it reads them
                    // until then.
                    j.handle.Complete();
                    j.array.Dispose();
                    if (j.normals.IsCreated)
                        j.normals.Dispose();
                    if (j.proto != null)
                    {
                        // Passes the refresh-wide rp rather than the holder's own copy.
                        Draw.AddToDrawList(j.proto,
                            tempDetailDraws,
                            j.mtxs,
                            rp,
                            j.bounds,
                            j.drawOption,
                            Matrix4x4.identity,
                            true // renderparam contains it
                            );
                    }                    
                    // Only the first draw produced is kept per job. The list is cleared so the
                    // next job starts empty, and a prototype seen in several cells overwrites its
                    // earlier param set.
                    if (tempDetailDraws != null && tempDetailDraws.Count > 0)
                    {
                        j.loader.entries.Add(tempDetailDraws[0]);
                        CellSystem.paramSets[j.proto] = new CellSystem.ParamSet()
                        {
                            renderParams = tempDetailDraws[0].defaultParams,
                            drawOptions = tempDetailDraws[0].drawOptions
                        };
                        tempDetailDraws.Clear();
                    }

                }
                holder.loader.loaded = true;
            }
        }

    }

}
