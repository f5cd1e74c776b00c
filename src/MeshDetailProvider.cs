using DraroTia.MicroSplat;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine.Serialization;


#if (UNITY_PIPELINE_URP || UNITY_PIPELINE_HDRP)
using DraroTia.FoliageRendering.SRP;
#endif

#if UNITY_EDITOR
using UnityEditor;
#endif

using UnityEngine;
using static Unity.Mathematics.math;

namespace DraroTia.FoliageRendering
{
   /// <summary>
   /// Foliage Renderer Provider for performing mesh level instancing as if it were a terrain detail.
   /// This allows for automation and grouping of details stored as LODGroup children. 
   /// This also allows for using stacked foliage prefabs as a instance to take advantage of the indirect rendering system.
   /// </summary>
   [AddComponentMenu("Foliage Renderer/Providers/Mesh Detail Provider")]
   [RequireComponent(typeof(MeshSource))]
   [ExecuteAlways]
   [HelpURL("https://foliage-docs.example/category/assets/")]
   public class MeshDetailProvider : IndirectDetailProvider, IMeshProvider
   {
      /// <summary>
      /// Automatically grab Meshes to use as Sources for placing details.
      /// </summary>
      [SerializeField]
      [FormerlySerializedAs("_autoGatherMeshes")]
      [Tooltip("Automatically grab Meshes to use as Sources for placing details.")]
      private bool _autoGatherChildMeshes = true;
      /// <summary>
      /// When enabled details are placed according to vertex painted weights.
      /// </summary>
      [SerializeField]
      [Tooltip("When enabled details are placed according to vertex painted weights.")]
      private bool _painted;
      /// <summary>
      /// Set to true whenever painted weights are changed.
      /// </summary>
      public bool PaintChanged = false;

      /// <summary>
      /// When enabled MeshCells are pruned after the first Refresh. This can improve performance, but after drastic detail parameter changes MeshCells need to be rebuilt.
      /// </summary>
      [SerializeField]
      [Tooltip("When enabled MeshCells are pruned after the first Refresh. This can improve performance, but after drastic detail parameter changes MeshCells need to be rebuilt.")]
      private bool _aggressiveMeshCellPruning = false;
      [FormerlySerializedAs("meshSources")]
      [SerializeField]
      private List<MeshData> _meshSources = new List<MeshData>();
      [SerializeField]
      private List<ProceduralOptions> _proceduralOptions = new List<ProceduralOptions>();
      [SerializeField]
      public List<GameObject> _prefabs = new List<GameObject>();
      private MeshSource _meshSource;
      private MeshSource MeshSource
      {
         get
         {
            if (_meshSource == null)
            {
               _meshSource = GetComponent<MeshSource>();
            }
            return _meshSource;
         }
      }
      public override DetailPrototype[] DetailPrototypeArray => MeshSource.GetDetailPrototypes();
      /// <summary>
      /// When enabled MeshCells become a 2D system instead of a 3D one.
      /// </summary>
      [SerializeField]
      [Tooltip("When enabled MeshCells become a 2D system instead of a 3D one.")]
      private bool _2dCells = false;
      [SerializeField]
      private int _cellSize = 32;
      private MeshCells _meshCells;
      private Bounds _meshBounds = _DEFAULT_BOUNDS;
      protected override float MaxDistance
      {
         get
         {
            if (IndirectDrawManager.instance == null)
            {
               return 0.1f;
            }

            var bounds = _DEFAULT_BOUNDS;
            DrawOptions opts = null;
            float maxDistance = 0.0f;
            float maxDist = 0.1f;
            for (var idx = 0; idx < _prefabs.Count; idx++)
            {
               if (IndirectDrawManager.instance.GetDrawData(DrawType.Detail, _prefabs[idx], out opts, out maxDistance, out bounds))
               {
                  maxDist = math.max(maxDistance, maxDist);
               }
            }
            return maxDist;
         }
      }
      protected override float CacheDistance
      {
         get
         {
            if (IndirectDrawManager.instance == null)
            {
               return 1.0f;
            }
            return IndirectDrawManager.instance.detailDrawType.cachingDistance;
         }
      }

      public override int CellPatchXCount => (int)ceil(Bounds.size.x / _cellSize);

      public override int CellPatchYCount => _2dCells? 1 : (int)ceil(Bounds.size.y / _cellSize);

      public override int CellPatchZCount => (int)ceil(Bounds.size.z / _cellSize);

      public override Bounds Bounds => _meshBounds;

      public override Vector3 Position => Bounds.center;

      private float MaxDetailExtent
      {
         get
         {
            var bounds = _DEFAULT_BOUNDS;
            DrawOptions opts = null;
            float maxDistance = 0.0f;
            float maxExtent = 0.1f;
            for (var idx = 0; idx < _prefabs.Count; idx++)
            {
               if (IndirectDrawManager.instance.GetDrawData(DrawType.Detail, _prefabs[idx], out opts, out maxDistance, out bounds))
               {
                  maxExtent = math.max(math.max(math.max(bounds.extents.x, bounds.extents.y), bounds.extents.z), maxExtent);
               }
            }
            return maxExtent;
         }
      }
      private void RebuildBounds()
      {
         if (_meshSources == null || _meshSources.Count == 0)
         {
            _meshBounds = _DEFAULT_BOUNDS;
            return;
         }
         var data = _meshSources[0];
         var newBounds = data.mesh.bounds;
         newBounds = MeshUtil.TransformBounds(newBounds, data.transform);
         int size = _meshSources.Count;
         if (size > 1)
         {
            for (int i = 1; i < size; ++i)
            {
               data = _meshSources[i];
               newBounds.Encapsulate(MeshUtil.TransformBounds(data.mesh.bounds, data.transform));
            }
         }
         float maxExtent = MaxDetailExtent;
         var extents = newBounds.extents;
         extents.x += maxExtent;
         extents.y += maxExtent;
         extents.z += maxExtent;
         newBounds.extents = extents;
         _meshBounds = newBounds;
      }

      List<MeshFilter> _workingFilterList = new List<MeshFilter>();
      void PopulateWorkingList(MeshFilter[] array)
      {
         var length = array.Length;
         for (var eachIndex = 0; eachIndex < length; ++eachIndex)
         {
            var each = array[eachIndex];
            _workingFilterList.Add(each);
         }
      }

      private bool NeedsChildGather()
      {
         int changeNeeded = 0;
         _workingFilterList.Clear();
         var lodGroups = GetComponentsInChildren<LODGroup>();

         PopulateWorkingList(GetComponentsInChildren<MeshFilter>());


         foreach (var lg in lodGroups)
         {
            var lods = lg.GetLODs();
            var lodCount = lods.Length;
            for (int i = 1; i < lodCount; ++i)
            {
               var lod = lods[i];
               foreach (var renderer in lod.renderers)
               {
                  var mf = renderer.GetComponent<MeshFilter>();
                  if (mf != null)
                  {
                     _workingFilterList.Remove(mf);
                  }
               }
            }
         }
         foreach (var each in _workingFilterList)
         {
            if (each.sharedMesh != null && each.sharedMesh.isReadable)
            {
               changeNeeded++;
            }
         }
         return changeNeeded != _meshSources.Count;
      }

      /// <summary>
      /// Similar to MeshCellManager's post-build step. Fills in the list of meshSources for this detail provider.
      /// </summary>
      public void AutoGatherMeshes()
      {
         if (_autoGatherChildMeshes)
         {
            _workingFilterList.Clear();
            _meshSources.Clear();
            var lodGroups = GetComponentsInChildren<LODGroup>();
            PopulateWorkingList(GetComponentsInChildren<MeshFilter>());
            foreach (var lg in lodGroups)
            {
               var lods = lg.GetLODs();
               var lodCount = lods.Length;
               for (int i = 1; i < lodCount; ++i)
               {
                  var lod = lods[i];
                  foreach (var renderer in lod.renderers)
                  {
                     var mf = renderer.GetComponent<MeshFilter>();
                     if (mf != null)
                     {
                        _workingFilterList.Remove(mf);
                     }
                  }

               }
            }


            foreach (var each in _workingFilterList)
            {
               if (each.sharedMesh != null && each.sharedMesh.isReadable)
               {
                  var data = new MeshData() { mesh = each.sharedMesh, transform = each.transform };
                  if (!_meshSources.Contains(data))
                  {
                     _meshSources.Add(data);
                  }
               }
            }
         }
      }
      protected NativeList<Matrix4x4> GetDetailTransforms(int index, int layer, out Bounds bounds)
      {
         bounds = this.MeshCells.Cells[index].Bounds;

         if (this.MeshCells.Cells[index].Empty 
            || this.MeshCells.Cells[index].Matrices.Count == 0
            || this.MeshCells.Cells[index].Matrices.Count <= layer)
         {
            return new NativeList<Matrix4x4>(1, Allocator.Persistent);
         }
         var retValue = new NativeList<Matrix4x4>(this.MeshCells.Cells[index].Matrices[layer].Length, Allocator.Persistent);
         retValue.AddRangeNoResize(this.MeshCells.Cells[index].Matrices[layer]);

         return retValue;

      }

      private void PruneMeshCells()
      {
         this.MeshCells.AggressivePrune();
      }
      protected override float YClipHeight => Bounds.center.y - Bounds.extents.y;

      public override bool TransformChanged
      {
         get
         {
            var baseChanged = base.TransformChanged;

            var childChanged = false;
            foreach (var source in _meshSources)
            {
               if (source.transform != null)
               {
                  if (source.transform.hasChanged)
                  {
                     childChanged = true;
                     break;
                  }
               }
            }

            var changed = baseChanged || childChanged;
            if (changed)
            {
               if (_updateOnTransformChanged)
               {
                  RebuildBounds(); // required...
               }
               return true;
            }
            return false;
         }
      }


      public override void ResetTransformChanges()
      {
         base.transform.hasChanged = false;
         foreach (var source in _meshSources)
         {
            if (source.transform != null)
            {
               source.transform.hasChanged = false;
            }
         }
      }

      protected override void OnEnable()
      {
         base.OnEnable();
         AutoGatherMeshes();
         RebuildBounds();
         this.MeshCells.ConstructMeshCells(CellPatchXCount, CellPatchYCount, CellPatchZCount, Bounds, _meshSources);
         RefreshMatrices(_forceRefreshOnEnable);
      }

      protected override void OnDisable()
      {
         if (this == null)
         {
            return;
         }

         if (MeshCells != null)
         {
            MeshCells.Dispose();
            _meshCells = null;
         }
         if (_cellSystem != null)
         {
            _cellSystem.Dispose();
            _cellSystem = null;
         }
         base.OnDisable();
      }

      protected override void Update()
      {
         var changed = TransformChanged;
         if (changed)
         {
            QueueTransformChange();
         }
         //we only want to rebuild our cells when it is requested.
         if ((changed && _updateOnTransformChanged) || (NeedsChildGather() && _autoGatherChildMeshes))
         {
            AutoGatherMeshes();
            RebuildBounds();
            this.CellSystem.SetupCells(CellPatchXCount, CellPatchYCount, CellPatchZCount, Bounds);
            MeshCells.ConstructMeshCells(CellPatchXCount, CellPatchYCount, CellPatchZCount, Bounds, _meshSources);
            RefreshMatrices();
         }
         TryRefresh(UpdateTiming.Update);
      }

      public void ReBuildCellsAndMatrices(bool forced = false)
      {
         if (!_updateOnTransformChanged && !forced)
         {
            return;
         }
         this.CellSystem.SetupCells(CellPatchXCount, CellPatchYCount, CellPatchZCount, Bounds);
         MeshCells.ConstructMeshCells(CellPatchXCount, CellPatchYCount, CellPatchZCount, Bounds, _meshSources);
         RefreshMatrices(forced);
      }
      public void RefreshMatrices(bool refresh = false)
      {
         EnsureProcSettings();
         MeshCells.DistributeDetailsForLayer(_meshSources, MeshSource, _prefabs, _proceduralOptions, _painted);
         if (_aggressiveMeshCellPruning)
         {
            PruneMeshCells();
         }
         TryRefresh(UpdateTiming.Disabled, refresh);
      }

      private void EnsureProcSettings()
      {
         for (int i = 0;  i < _prefabs.Count; i++) 
         {
            if (_proceduralOptions == null)
            {
               _proceduralOptions = new List<ProceduralOptions>();
            }
            ProceduralOptions found = null;
            foreach(var opt in _proceduralOptions)
            {
               if (opt.Owner == _prefabs[i])
               {
                  found = opt;
                  break;
               }
            }
            if (found == null)
            {
               var newOpt = new ProceduralOptions(_prefabs[i]);
               _proceduralOptions.Add(newOpt);
            }
         }
      }
      public override void LoadUnloadDraws(bool skipDistanceCheck = false, MaterialPropertyBlock sharedBlock = null)
      {
         EnsureProcSettings();
         if (!ShouldDraw) { return; }
         if (MeshCells == null || MeshCells.Cells == null) { return; } //it needs to run to dispose out all the draw lists
         if (PaintChanged)
         {
            PaintChanged = false;
            RefreshMatrices();
         }
         _isRefreshing = true;
         IncrementDrawState();
         var opts = IndirectDrawManager.instance.detailDrawType.drawOptions;
         loaded = 0;
         loading = 0;
         unloading = 0;
         var xCount = CellPatchXCount;
         var yCount = CellPatchYCount;
         var zCount = CellPatchZCount;

         bool combine = CellSystem.ComputeCellVisibility(in IndirectRenderer.instance.CameraData, MaxDistance, UnloadDistance);
         var mode = IndirectDrawManager.instance.detailDrawType.cachingMode;
         RenderParams rp = new RenderParams();
         rp.layer = ObjectLayer;

         detailJobs.Clear();
         var mpb = sharedBlock;
         if (CellSystem.cells.IsCreated)
         {
            var cellLength = CellSystem.cells.Length / 2;
            for (int i = 0; i < cellLength; ++i)
            {
               if (!MeshCells.Cells[i].Empty)
               {
                  var isPotentiallyVisible = CellSystem.IsPotentiallyVisible(i);
                  var needUnLoad = CellSystem.NeedUnload(i);

                  var cellLoader = CellSystem.cellLoaders[i];

                  if (cellLoader != null)
                  {
                     if (mode == CachingMode.Streaming &&
                            needUnLoad == true && cellLoader.loaded)
                     {
                        cellLoader.Dispose();
                        unloading++;
                     }
                     else if ((mode == CachingMode.AtLoad ||
                         isPotentiallyVisible) &&
                         !cellLoader.loaded)
                     {
                        // It is inefficient calling Loading a cell twice in a Frame for combined shadows and terrain details so only do this step if needed.
                        cellLoader.loaded = true;
                        loading++;
                        var pCount = _prefabs.Count;
                        for (int pIdx = 0; pIdx < pCount; pIdx++)
                        {
                           var bounds = _DEFAULT_BOUNDS;
                           DrawOptions options = null;
                           float drawDistance = 0.0f;
                           if (IndirectDrawManager.instance.GetDrawData(DrawType.Detail, _prefabs[pIdx], out options, out drawDistance, out bounds))
                           {
                              options.maxDistanceWorking = drawDistance;

                              var detailTransforms = GetDetailTransforms(i, pIdx, out var detailBounds);

                              if (detailTransforms.IsCreated && detailTransforms.Length > 0)
                              {
                                 options.maxDistanceWorking = GetDetailDrawDistance(options, opts);
                                 options.shadowDistance = GetDetailShadowDistance(options, opts);
                                 options.useWorldYClip = true;
                                 options.worldYClipHeight = YClipHeight;
                                 if (mpb == null)
                                 {
                                    mpb = new MaterialPropertyBlock();
                                 }
                                 rp.matProps = mpb;

                                 GameObject go = (options.overrideMeshToggle && options.overrideMesh != null)? options.overrideMesh : _prefabs[pIdx];
                              
                                 Draw.AddToDrawList(go, tempDetailDraws, detailTransforms, rp, detailBounds, options, Matrix4x4.identity);
                                 if (tempDetailDraws != null && tempDetailDraws.Count > 0)
                                 {
                                    cellLoader.entries.Add(tempDetailDraws[0]);
                                    CellSystem.paramSets[go] = new CellSystem.ParamSet() { renderParams = tempDetailDraws[0].defaultParams, drawOptions = tempDetailDraws[0].drawOptions };
                                    tempDetailDraws.Clear();
                                 }
                                 cellLoader.loaded = true;
                              }
                              else if (detailTransforms.IsCreated)
                              {
                                 detailTransforms.Dispose();
                              }
                           }
                        }
                     }
                     if (cellLoader.loaded)
                     {
                        loaded++;
                     }
                     }
                  }
            }
         }
         // If anything changes this frame be sure to force a camera compute to support terrain shadow multi rendering accuracy.
         if (((loading > 0) || (unloading > 0)) || combine)
         {
            CellSystem.CombineVisibleAndDraw(in IndirectRenderer.instance.CameraData, MaxDistance);
         }
         _isRefreshing = false;
      }
      protected MeshCells MeshCells
      {
         get
         {
            if (_meshCells == null)
            {
               _meshCells = new MeshCells(this);
            }
            return _meshCells;
         }
      }

      /// <summary>
      /// Used by inspector to change GUI. Determines if any procedural options would make the foliage be entirely removed as it is a result of filters.
      /// </summary>
      /// <param name="id"></param>
      /// <returns></returns>
      public bool HasFiltersForDetail(int id)
      {
         var fs = _proceduralOptions[id].FilterSet;
         return fs.heightFilter.enabled == 1 || fs.angleFilter.enabled == 1 || fs.slopeFilter.enabled == 1;
      }
   }
}
