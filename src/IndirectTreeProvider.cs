/*
 * Turns a set of placed tree instances into per-prototype instance matrix lists and hands them to
 * the indirect renderer. LoadUnloadDraws copies the instances into native memory and runs
 * ExtractTreeSizes once to find each prototype's largest width and height scale. Then, for each
 * prototype that has draw data, it runs ExtractDrawMatrixList in parallel to build that
 * prototype's matrices. The scale maxima widen the culling bounds, and draw options are set before
 * each list joins the draw list, which is registered under this provider's ID. Subclasses supply
 * the prototypes, instances, Size and terrain, and indices in _skipInstances are left out of both
 * jobs.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Bounds = UnityEngine.Bounds;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;

namespace DraroTia.FoliageRendering
{
    public abstract class IndirectTreeProvider : IndirectProviderBase, ITreeProvider
    {
        [SerializeField] 
        protected bool _generateCollidersOnStart;
        
        /// <summary>
        /// Indices into TreeInstanceArray that both jobs skip; changes take effect on the next
        /// LoadUnloadDraws.
        /// </summary>
        [SerializeField]
        protected List<int> _skipInstances = new List<int>();

        /// <summary>
        /// Filled and registered during LoadUnloadDraws, then cleared before it returns.
        /// </summary>
        protected List<Draw> _treeDrawList = new List<Draw>();
        protected TreeInstance[] _cachedInstanceArray;
        protected Bounds _bounds;
        protected bool _hasColliders = true;

        protected override bool _DEBUG_REFRESH
        {
            get { return false; }
        }

        public virtual TreePrototype[] TreePrototypeArray
        {
            get { return new TreePrototype[0]; }
        }

        /// <summary>
        /// Falls back to an empty array when nothing is cached, so LoadUnloadDraws then produces no
        /// instance matrices.
        /// </summary>
        protected virtual TreeInstance[] TreeInstanceArray
        {
            get
            {
                if (_cachedInstanceArray != null)
                    return _cachedInstanceArray;
                return new TreeInstance[0];
            }
        }

        protected virtual Terrain DrawOptionsTerrain
        {
            get { return null; }
        }

        public override DrawType DrawType => DrawType.Tree;

        protected virtual float3 Size => Bounds.size;

        /// <summary>
        /// Computed lazily: a zero size marks the bounds as unset, so Size and Position are read
        /// once and cached until the size is reset to zero.
        /// </summary>
        public override Bounds Bounds
        {
            get
            {
                if (_bounds.size == Vector3.zero)
                {
                    _bounds.size = Size;
                    _bounds.center = Position;
                }

                return _bounds;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _hasColliders = false;
        }

        /// <summary>
        /// Ignores an index that is already present, so the list never holds duplicates.
        /// </summary>
        public virtual void AddSkipInstance(int index)
        {
            if (!_skipInstances.Contains(index))
                _skipInstances.Add(index);
        }

        public virtual void RemoveSkipInstance(int index)
        {
            _skipInstances.Remove(index);
        }

        /// <summary>
        /// LoadUnloadDraws passes the prototype's draw options first and the manager's tree draw
        /// options second.
        /// </summary>
        protected virtual float GetTreeShadowDistance(DrawOptions treeOptions, DrawOptions defaultOptions)
        {
            return treeOptions.GetMaxShadowDistance(defaultOptions, null);
        }

        public override void LoadUnloadDraws(bool skipDistanceCheck = false, MaterialPropertyBlock sharedBlock = null)
        {
            // Returns before touching the refresh flag or the draw state when this provider should
            // not draw.
            if (!ShouldDraw)
                return;

            _isRefreshing = true;
            IncrementDrawState();

            HDShadowSettings shadowSettings = null;
            // Only the first active global volume is checked; the loop stops there whether or not
            // its profile has HDShadowSettings.
            Volume[] volumes = GameObject.FindObjectsByType<Volume>(FindObjectsSortMode.None);
            foreach (var v in volumes)
            {
                if (v.isGlobal && v.isActiveAndEnabled)
                {
                    if (v.profile.TryGet<HDShadowSettings>(out shadowSettings))
                    {
                        break;
                    }

                    shadowSettings = null;
                    break;
                }
            }

            _treeDrawList.Clear();
            var prototypes = TreePrototypeArray;
            DrawOptions defaultOptions = IndirectDrawManager.instance.treeDrawType.drawOptions;
            // Both jobs read this one native copy of the instances; it and the other TempJob
            // arrays are disposed at the end.
            NativeArray<TreeInstance> t = new NativeArray<TreeInstance>(TreeInstanceArray, Allocator.TempJob);
            ExtractTreeSizes tdJob = new ExtractTreeSizes();
            tdJob.treeInstances = t;
            tdJob.skips = new NativeArray<int>(_skipInstances.ToArray(), Allocator.TempJob);
            var rp = new RenderParams();
            rp.layer = ObjectLayer;
            var allocs = new List<NativeList<Matrix4x4>>();
            if (sharedBlock == null)
                sharedBlock = new MaterialPropertyBlock();
            rp.matProps = sharedBlock;
            // Indexed by prototypeIndex, so every instance's prototypeIndex must be below the
            // prototype count. TempJob memory starts zeroed, which gives each prototype a (0, 0)
            // starting point for the maxima.
            tdJob.maxSizes = new NativeArray<Vector2>(prototypes.Length, Allocator.TempJob);

            JobHandle h = new JobHandle();
            h = tdJob.Schedule(h);
            // Completed here because the sizes are read on the main thread inside the loop below.
            h.Complete();
            int p = prototypes.Length;
            Vector3 position = Position;
            float3 size = Size;
            // This one bounds value is shared by the whole loop, so each prototype's expansion
            // also carries into the bounds given to later prototypes.
            Bounds bounds = Bounds;
            for (int i = 0; i < p; i++)
            {
                var prototype = prototypes[i];
                Bounds mainBounds = _DEFAULT_BOUNDS;

                DrawOptions drawOptions = null;
                float maxDist = 0;
                if (IndirectDrawManager.instance.GetDrawData(DrawType.Tree, prototype.prefab, out drawOptions, out maxDist, out mainBounds, DrawOptionsTerrain))
                {
                    drawOptions.maxDistanceWorking = maxDist;

                    // Capacity equals the full instance count, which lets the job use AddNoResize
                    // even when every instance belongs to this prototype.
                    var dl = new NativeList<Matrix4x4>(t.Length, Allocator.TempJob);
                    ExtractDrawMatrixList matrixJobs = new ExtractDrawMatrixList();
                    matrixJobs.index = i;
                    matrixJobs.sourcePosition = position;
                    matrixJobs.sourceSize = size;
                    matrixJobs.treeInstances = t;
                    matrixJobs.skips = tdJob.skips;
                    matrixJobs.prototypeScale = prototype.prefab.transform.localScale;
                    matrixJobs.output = dl.AsParallelWriter();
                    int count = t.Length;
                    // Instances are handed to worker threads in batches of 256.
                    int bs = 256;
                    h = new JobHandle();
                    h = matrixJobs.Schedule(count, bs, h);
                    h.Complete();

                    // Scales the prototype's bounds by its largest instance scales, with height
                    // doubled. Example: a mainBounds size of (2, 10, 2) and maxima of (1.2, 1.5)
                    // add (2.4, 30, 2.4) to the bounds size.
                    Vector3 boundsSize = mainBounds.size;
                    boundsSize.x *= tdJob.maxSizes[i].x;
                    boundsSize.y *= tdJob.maxSizes[i].y * 2;
                    boundsSize.z *= tdJob.maxSizes[i].x;
                    bounds.size += boundsSize;

                    drawOptions.useWorldYClip = true;
                    // The provider's own world Y is used as the clip height for every prototype.
                    drawOptions.worldYClipHeight = Position.y;
                    drawOptions.shadowDistance = GetTreeShadowDistance(drawOptions, defaultOptions);
                    
                    // The override mesh replaces the prototype prefab only when the toggle is on
                    // and a mesh is set; a null result skips this prototype's draw.
                    var prefab = drawOptions.overrideMeshToggle && drawOptions.overrideMesh != null ? drawOptions.overrideMesh : prototype.prefab;
                    if (prefab)
                    {
                        Draw.AddToDrawList(prefab, _treeDrawList, dl, rp, bounds, drawOptions, Matrix4x4.identity, false);
                        allocs.Add(dl);
                    }
                }
            }
            
            IndirectDrawManager.EnsureExists();
            // Registration happens before the matrix lists are disposed below.
            if (IndirectRenderer.hasInstance)
                IndirectRenderer.instance.Register(ID, _treeDrawList);

            foreach (var l in allocs)
                l.Dispose();
            
            tdJob.skips.Dispose();
            tdJob.maxSizes.Dispose();
            _treeDrawList.Clear();
            t.Dispose();
            _isRefreshing = false;
        }

        /// <summary>
        /// Builds one matrix per instance of the prototype given by index, in no fixed order, since
        /// parallel workers append through the writer.
        /// </summary>
        [BurstCompile]
        struct ExtractDrawMatrixList : IJobParallelFor
        {
            [ReadOnly]
            public int index;
            [ReadOnly]
            public float3 sourcePosition;
            [ReadOnly]
            public float3 sourceSize;         
            [ReadOnly]
            public NativeArray<TreeInstance> treeInstances;
            [ReadOnly]
            public float3 prototypeScale;
            [ReadOnly]
            public NativeArray<int> skips;
            
            [WriteOnly]
            public NativeList<Matrix4x4>.ParallelWriter output;
            
            public void Execute(int i)
            {
                // Skips is searched linearly for every instance.
                if (skips.Contains(i))
                    return;
                var command = treeInstances[i];
                if (command.prototypeIndex == index)
                {                   
                    // Instance positions are normalized to the source size. Example: position
                    // (0.5, 0, 0.25), size (1000, 600, 1000) and source (10, 0, 0) give (510, 0,
                    // 250).
                    float3 pos = (float3)command.position * sourceSize + sourcePosition;
                    float scale = command.widthScale;
                    // Instance rotation is stored in radians about Y and converted to degrees for
                    // Euler.
                    var rot = Quaternion.Euler(0, command.rotation * Mathf.Rad2Deg, 0);
                    // Width scale applies to X and Z and height scale to Y, each then multiplied
                    // by the prefab's local scale.
                    Matrix4x4 m = Matrix4x4.TRS(pos, rot, (float3)new Vector3(scale, command.heightScale, scale) * prototypeScale);
                    output.AddNoResize(m);
                }
            }
        }

        /// <summary>
        /// Single-threaded pass that records, per prototype, the largest width and height scale
        /// among instances that are not skipped.
        /// </summary>
        [BurstCompile]
        struct ExtractTreeSizes : IJob
        {
            [ReadOnly] 
            public NativeArray<TreeInstance> treeInstances;
            
            [ReadOnly]
            public NativeArray<int> skips;
            public NativeArray<Vector2> maxSizes;               

            public void Execute()
            {
                for (int i = treeInstances.Length, j = 0; j < i; j++)
                {
                    if (skips.Contains(j))
                        continue;
                        
                    var ti = treeInstances[j];            
                    Vector2 size = maxSizes[ti.prototypeIndex];
                    // Example: instances of one prototype with scales (1.2, 0.9) and (0.8, 1.5)
                    // leave (1.2, 1.5).
                    size = new Vector2(math.max(size.x, ti.widthScale), math.max(size.y, ti.heightScale));
                    maxSizes[ti.prototypeIndex] = size;
                }
            }
        }
    }
}
