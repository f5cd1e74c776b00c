/*
 * Scatters detail instances, one 4×4 matrix each, over scene meshes and sorts them into a regular
 * grid of world-space cells, with one matrix list per prefab in each cell. ConstructMeshCells runs
 * first: it builds the grid and clears the empty flag of cells whose bounds touch a mesh's bounds.
 * DistributeDetailsForLayer then handles one mesh at a time. A Burst job turns the triangle areas
 * into a cumulative distribution, and a compute shader uses it with filters, noise and optional
 * painted weights to append matrices, which are read back. One job per non-empty cell then copies
 * out the matrices inside that cell, and each round of these jobs is drained into the cell lists
 * at the next round or after the last mesh.
 */
using Unity.Mathematics;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using System.Linq;
using System.Collections.Generic;


namespace DraroTia.FoliageRendering
{
   using UnityEngine;
   using System;
   using Unity.Collections;
   using Unity.Jobs;
   using Unity.Burst;
   using System.Diagnostics;

   public interface IMeshProvider
   {
      /// <summary>
      /// Burst job that builds a cumulative area distribution over a mesh's triangles, so a random
      /// value in [0,1] can pick a triangle with probability proportional to its size. The caller
      /// sizes areas and intervals to triangles.Length / 3, and totalArea is a one-element array
      /// because a job struct cannot return a value to the code that schedules it.
      /// </summary>
      [BurstCompile]
      public struct CalculateAreasAndIntervalsJob : IJob
      {
         [ReadOnly]
         public NativeArray<Vector3> vertices;
         [ReadOnly]
         public NativeArray<int> triangles;
         public NativeArray<float> areas;
         public NativeArray<float> intervals;
         public NativeArray<float> totalArea;
         public void Execute()
         {
            // loop over triangles
            for (int t = 0; t < triangles.Length; t += 3)
            {
               // get the points
               Vector3 pa = vertices[triangles[t]];
               Vector3 pb = vertices[triangles[t + 1]];
               Vector3 pc = vertices[triangles[t + 2]];
               // get the cross products
               Vector3 ab = pb - pa;
               Vector3 ac = pc - pa;

               // The cross-product magnitude is twice the triangle's area. The factor cancels in
               // the normalized intervals but stays in totalArea, which the caller multiplies by
               // density.
               float magCross = Vector3.Cross(ab, ac).magnitude;
               // area
               areas[t / 3] = magCross;
            }

            float totalArea = 0.0f;
            // sumarize
            for (int i = 0; i < areas.Length; ++i)
            {
               totalArea += areas[i];
               // Prefix sum: for areas 2, 6, 2 this stores 2, 8, 10. The next loop divides these
               // by 10 to give 0.2, 0.8, 1.0, so the last interval is 1 whenever the total is
               // positive.
               intervals[i] = totalArea;
            }
            for (int i = 0; i < areas.Length; i++)
            {
               // If every triangle is degenerate, the total is 0 and each interval becomes NaN
               // (0/0).
               intervals[i] /= totalArea;
            }
            this.totalArea[0] = totalArea;
         }
      }
   }

   /// <summary>
   /// Holds a mesh's vertices, normals and triangle indices as native arrays, and Dispose releases
   /// all three together.
   /// </summary>
   [System.Serializable]
   class MeshCache
   {
      public NativeArray<Vector3> vertices;
      public NativeArray<Vector3> normals;
      public NativeArray<int> triangles;

      public void Dispose()
      {
         vertices.Dispose();
         normals.Dispose();
         triangles.Dispose();
      }
   }

   /// <summary>
   /// Grid of world-space cells holding per-prefab instance matrices for a set of meshes. _provider
   /// is only passed on to the mesh source to look up paint data.
   /// </summary>
   public class MeshCells
   {
      const bool _DEBUG = false;
      MeshDetailProvider _provider;
      /// <summary>
      /// Matrices holds one list per prefab, indexed by that prefab's position in the list passed
      /// to DistributeDetailsForLayer. Empty starts true and ConstructMeshCells clears it when any
      /// mesh overlaps the cell, and cells still marked empty get no distribution jobs.
      /// </summary>
      public class MeshCell
      {
         public Bounds Bounds;
         public List<NativeList<Matrix4x4>> Matrices;

         /// <summary>
         /// Requires Matrices to be non-null and then sets it to null, so a second call throws
         /// unless the list is reassigned first. DistributeDetailsForLayer reassigns it right after
         /// calling this.
         /// </summary>
         public void Dispose()
         {
            foreach (var i in Matrices)
            {
               i.Dispose();
            }
            Matrices = null;
         }

         public bool Empty = true;
      }
      public MeshCell[] Cells;

      private int _xCount;
      private int _yCount;
      private int _zCount;

      public MeshCells(MeshDetailProvider provider)
      {
         _provider = provider;
      }

      /// <summary>
      /// The null checks let this run before any cells exist or twice in a row, which
      /// ConstructMeshCells relies on when it rebuilds.
      /// </summary>
      public void Dispose()
      {
         if (Cells != null)
         {
            foreach (var i in Cells)
            {
               if (i != null)
               {
                  i.Dispose();
               }
            }
            Cells = null;
         }
      }

      /// <summary>
      /// Marks a non-empty cell empty when every one of its per-prefab lists has no matrices. It
      /// never marks a cell non-empty again, and it needs Cells to exist, so calling it after
      /// Dispose throws.
      /// </summary>
      public void AggressivePrune()
      {
         foreach (var i in Cells)
         {
            if (!i.Empty)
            {
               bool allEmpty = true;
               foreach (var j in i.Matrices)
               {
                  if (j.Length > 0)
                  {
                     allEmpty = false;
                  }
               }
               if (allEmpty)
               {
                  i.Empty = true;
               }
            }
         }
      }

      /// <summary>
      /// Rebuilds the grid from scratch after freeing the previous cells and their native lists. It
      /// divides worldBounds into xCount × yCount × zCount equal boxes and marks a box non-empty
      /// when it intersects the world-space bounds of any mesh in data.
      /// </summary>
      public void ConstructMeshCells(int xCount, int yCount, int zCount, Bounds worldBounds, List<MeshData> data)
      {
         Dispose();
         _xCount = xCount;
         _yCount = yCount;
         _zCount = zCount;

         float sizeX = worldBounds.size.x / _xCount;
         float sizeY = worldBounds.size.y / _yCount;
         float sizeZ = worldBounds.size.z / _zCount;

         int count = _xCount * _yCount * _zCount;
         Cells = new MeshCell[count];

         for (int initId = 0; initId < count; initId++)
         {
            MeshCell cell = new MeshCell();
            cell.Matrices = new List<NativeList<Matrix4x4>>();
            Cells[initId] = cell;

            // Cells are laid out with x varying fastest, then y, then z. With xCount 4 and yCount
            // 3, id 17 gives x = 1, y = (17 / 4) % 3 = 1 and z = 17 / 12 = 1.
            int x = (initId % _xCount);
            int y = (initId / _xCount) % _yCount;
            int z = (initId / (_xCount * _yCount)) % _zCount;

            // Each center is the worldBounds minimum plus (index + 0.5) × cell size on each axis,
            // so the cells tile worldBounds exactly. For example, min x 0, sizeX 10 and x 1 give a
            // center x of 15.
            cell.Bounds = new Bounds()
            {
               center = new Vector3(x * sizeX, y * sizeY, z * sizeZ) + worldBounds.center - worldBounds.extents + new Vector3(sizeX,sizeY,sizeZ) / 2.0f,
               extents = new Vector3(sizeX,sizeY,sizeZ) / 2.0f
            };

            // early out for any that are empty to prep for culling
            foreach (var i in data)
            {
               var trsBounds = MeshUtil.TransformBounds(i.mesh.bounds, i.transform);
               // This is only a box overlap test, so a cell that touches a mesh's bounding box but
               // none of its triangles still counts as non-empty.
               if (cell.Bounds.Intersects(trsBounds))
               {
                  cell.Empty = false;
               }
            }
         }
      }

      /// <summary>
      /// Compute shader shared by every MeshCells instance, loaded from Resources on first use and
      /// then kept.
      /// </summary>
      static UnityEngine.ComputeShader pointSampling;

      /// <summary>
      /// Requires ConstructMeshCells to have run, and every prefab needs a ProceduralOptions entry
      /// whose Owner is that prefab, or layerSettings stays null and reading it throws. Replaces
      /// all cell contents with freshly sampled matrices. When painted is true and the mesh has
      /// paint data, per-vertex weights are also passed to the shader.
      /// </summary>
      public void DistributeDetailsForLayer(List<MeshData> meshesInScene, MeshSource meshSource, List<GameObject> prefabs, List<ProceduralOptions> proceduralOptions, bool painted = false)
      {
         // clear previous data
         foreach (var i in Cells)
         {
            i.Dispose();
            i.Matrices = new List<NativeList<Matrix4x4>>();
            for (int p = 0; p < prefabs.Count; p++)
            {
               // One list per prefab, so Matrices[j] matches prefabs[j] in the loop below.
               i.Matrices.Add(new NativeList<Matrix4x4>(512, Allocator.Persistent));
            }
         }

         // output job
         var jobNoise = new JobNoise[1];
         // One-element arrays reused as staging for GraphicsBuffer.SetData and for the count
         // readback, so no arrays are allocated per dispatch.
         var filterOutput = new Filter[1];
         var rndOutput = new Randomization[1];
         var countOutput = new int[1];

         // outJobs holds the latest round of cell jobs, which may still be running. outJobInit
         // records that a round has been scheduled and must be drained.
         var outJobs = new List<DistributionJobHolder>(Cells.Length);
         bool outJobInit = false;

         long totalMatrices = 0;
         var totalPerPrefab = new long[prefabs.Count];

         foreach (var i in meshesInScene)
         {
            if (i == null || i.mesh == null || i.transform == null)
            {
               continue; // not sure why this happens
            }
            if (!i.mesh.isReadable)
            {
               UnityEngine.Debug.LogWarning("Mesh " + i + " is not readable, skipping..");
               continue;
            }
            // Cached native mesh data that is read here but never disposed; the mesh source keeps
            // ownership of it.
            var cache = meshSource.FindOrCacheMesh(i.mesh);
            var paintData = meshSource.GetPaintData(_provider, i.transform);
            // Painting is available for this mesh only when paint data exists and its
            // detailDensities array has been created.
            bool usePainting = paintData != null && paintData.detailDensities.IsCreated;

            NativeArray<Vector3> outVertices = cache.vertices;
            NativeArray<int> outTriangles = cache.triangles;
            NativeArray<Vector3> outNormals = cache.normals;

            NativeArray<float> areas = new NativeArray<float>(outTriangles.Length / 3, Allocator.TempJob);
            NativeArray<float> intervals = new NativeArray<float>(outTriangles.Length / 3, Allocator.TempJob);
            NativeArray<float> totalA = new NativeArray<float>(1, Allocator.TempJob);


            var intervalsJob = new IMeshProvider.CalculateAreasAndIntervalsJob()
            {
               areas = areas,
               intervals = intervals,
               triangles = outTriangles,
               vertices = outVertices,
               totalArea = totalA
            };
            var jobDep = new JobHandle();
            // Scheduled and completed at once, so the job runs synchronously. Areas only serve to
            // build intervals and are freed right away, while intervals stay alive for every
            // prefab's GPU upload and are freed after the prefab loop.
            var intervalsJobHandle = intervalsJob.Schedule(jobDep);
            intervalsJobHandle.Complete();
            float totalArea = totalA[0];
            totalA.Dispose();
            areas.Dispose();

            // Holds one painted weight per vertex for the prefab being processed. It is reused
            // across prefabs and freed together with intervals.
            var weightsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, outVertices.Length, sizeof(float));

            for (int j = 0; j < prefabs.Count; j++)
            {
               ProceduralOptions layerSettings = null;
               foreach (var p in proceduralOptions)
               {
                  if (p.Owner == prefabs[j])
                  {
                     layerSettings = p;
                     break;
                  }
               }
               var rnd = layerSettings.Randomization;
               var filterSet = layerSettings.FilterSet;
               // get quantity
               int pointCount = (int) (layerSettings.density * totalArea);
               {
                  // Scales the count by the square root of the product of the transform's axis
                  // scale factors, taken as its column lengths. For example, density 0.5 and
                  // totalArea 20 give 10, and a uniform scale of 2 gives volume 8 and a factor of
                  // about 2.83. That rounds to 28, and the ×10 below makes 280.
                  var lScale = i.transform.localToWorldMatrix.GetColumn(0).magnitude;
                  var volume = lScale * i.transform.localToWorldMatrix.GetColumn(1).magnitude * i.transform.localToWorldMatrix.GetColumn(2).magnitude;
                  var distScale = math.sqrt(volume);
                  pointCount = (int)math.round(pointCount * distScale);
                  pointCount *= 10; // overdraw
                  if (pointCount != 0)
                  {
                     if (pointSampling == null)
                     {
                        pointSampling = Resources.Load<ComputeShader>("FRMDMeshPointFilter");
                     }
                     // Append buffer with room for pointCount entries of 16 floats, one 4×4 matrix
                     // per appended instance. Its counter is reset so the count read back later
                     // covers only this dispatch.
                     GraphicsBuffer output = new GraphicsBuffer(GraphicsBuffer.Target.Append, pointCount, sizeof(float) * 16);
                     output.SetCounterValue(0);
                     GraphicsBuffer heightFilter = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Filter.SizeOf());
                     GraphicsBuffer slopeFilter = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Filter.SizeOf());
                     GraphicsBuffer angleFilter = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Filter.SizeOf());
                     GraphicsBuffer randomization = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Randomization.SizeOf());
                     GraphicsBuffer localVertsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, outVertices.Length, 3 * sizeof(float));
                     GraphicsBuffer normalsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, outNormals.Length, 3 * sizeof(float));
                     GraphicsBuffer trianglesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, outTriangles.Length, sizeof(int));
                     GraphicsBuffer intervalsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, intervals.Length, sizeof(float));

                     GraphicsBuffer weightNoise = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, JobNoise.SizeOf());
                     GraphicsBuffer heightNoise = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, JobNoise.SizeOf());
                     GraphicsBuffer angleNoise = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, JobNoise.SizeOf());
                     GraphicsBuffer slopeNoise = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, JobNoise.SizeOf());

                     // Weight noise is fixed at amplitude 1 and frequency 1. The other noise and
                     // filter settings come from the layer's filter set, and each is uploaded
                     // through the shared one-element arrays.
                     jobNoise[0] = new JobNoise { amplitude = 1, frequency = 1 };
                     weightNoise.SetData(jobNoise);
                     jobNoise[0] = filterSet.slopeNoise;
                     slopeNoise.SetData(jobNoise);
                     jobNoise[0] = filterSet.angleNoise;
                     angleNoise.SetData(jobNoise);
                     jobNoise[0] = filterSet.heightNoise;
                     heightNoise.SetData(jobNoise);

                     filterOutput[0] = filterSet.heightFilter;
                     heightFilter.SetData(filterOutput);
                     filterOutput[0] = filterSet.slopeFilter;
                     slopeFilter.SetData(filterOutput);
                     filterOutput[0] = filterSet.angleFilter;
                     angleFilter.SetData(filterOutput);



                     rndOutput[0] = rnd;
                     randomization.SetData(rndOutput);

                     localVertsBuffer.SetData(outVertices);
                     normalsBuffer.SetData(outNormals);
                     trianglesBuffer.SetData(outTriangles);
                     intervalsBuffer.SetData(intervals);

                     var k = pointSampling.FindKernel("CSMain");
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._results, output);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._heightFilter, heightFilter);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._slopeFilter, slopeFilter);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._angleFilter, angleFilter);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._randomization, randomization);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._weightNoise, weightNoise);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._heightNoise, heightNoise);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._slopeNoise, slopeNoise);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._angleNoise, angleNoise);
                     pointSampling.SetMatrix(ShaderPrototypeIDs._localToWorld, i.transform.localToWorldMatrix);
                     // The inverse transpose of localToWorld is the matrix that transforms normals
                     // correctly under non-uniform scale.
                     pointSampling.SetMatrix(ShaderPrototypeIDs._inverseTransposeLocalToWorld, i.transform.localToWorldMatrix.inverse.transpose);
                     pointSampling.SetFloat(ShaderPrototypeIDs._weight, layerSettings.weight);
                     pointSampling.SetInt(ShaderPrototypeIDs._seed, layerSettings.seed);
                     pointSampling.SetInt(ShaderPrototypeIDs._intervalsLength, intervals.Length);

                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._localVertices, localVertsBuffer);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._localNormals, normalsBuffer);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._triangles, trianglesBuffer);
                     pointSampling.SetBuffer(k, ShaderPrototypeIDs._intervals, intervalsBuffer);
                     pointSampling.SetInt(ShaderPrototypeIDs._maxCount, pointCount);
                     // The shader object is static and reused across all prefabs and meshes, so
                     // its keyword state is set afresh before each dispatch. _PAINTED is enabled
                     // below only when painting applies.
                     pointSampling.enabledKeywords = null;
                     bool localUsePainting = false;
                     if (usePainting && painted)
                     {
                        // detailDensities packs one block of outVertices.Length weights per
                        // prefab, with block j starting at outVertices.Length × j. For example,
                        // with 100 vertices, prefab 2 copies elements 200 to 299.
                        if (outVertices.Length * j < paintData.detailDensities.Length)
                        {
                           localUsePainting = true;
                           weightsBuffer.SetData(paintData.detailDensities, outVertices.Length * j, 0, outVertices.Length);
                        }
                     }
                     if (usePainting && painted)
                     {
                        pointSampling.EnableKeyword("_PAINTED");
                        pointSampling.SetBuffer(k, ShaderPrototypeIDs._weights, weightsBuffer);
                        pointSampling.SetInt(ShaderPrototypeIDs._paintId, j);
                        pointSampling.SetInt(ShaderPrototypeIDs._paintLength, weightsBuffer.count);
                        // When painting is on but this prefab has no block, the shader still runs
                        // in painted mode, but with weight 0 in place of layerSettings.weight.
                        if (!localUsePainting)
                        {
                           pointSampling.SetFloat(ShaderPrototypeIDs._weight, 0.0f);
                        }
                     }
                     // The group count covers pointCount in blocks of 256, so 280 points need 2
                     // groups.
                     int groups = Mathf.CeilToInt(pointCount / 256.0f);
                     pointSampling.Dispatch(k, groups, 1, 1);

                     GraphicsBuffer atomicCountBuffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, sizeof(int));
                     // CopyCount moves the append counter into a small buffer so it can be read
                     // back, and GetData blocks until the value is available. Clamping to
                     // pointCount keeps the readback within the output buffer's capacity.
                     GraphicsBuffer.CopyCount(output, atomicCountBuffer, 0);
                     atomicCountBuffer.GetData(countOutput);
                     int resultCount = countOutput[0];
                     resultCount = math.min(resultCount, pointCount);
                     atomicCountBuffer.Dispose();

                     // Persistent because it outlives this iteration: the cell jobs scheduled
                     // below read it, and it is freed when that round is drained.
                     NativeArray<Matrix4x4> outLocalMatrices = new NativeArray<Matrix4x4>(resultCount, Allocator.Persistent);
                     if (resultCount > 0)
                     {
                        totalMatrices += resultCount;
                        totalPerPrefab[j] += resultCount;
                        // Copies exactly resultCount matrices (resultCount × 64 bytes) and waits,
                        // so the data is on the CPU before any cell job reads it.
                        var req = AsyncGPUReadback.RequestIntoNativeArray(ref outLocalMatrices, output, resultCount * 16 * sizeof(float), 0);
                        req.WaitForCompletion();

                        // distribute!

                        if (outJobInit)
                        {
                           // The previous round is drained before a new one starts. Its jobs
                           // complete one by one, and each cell's output is appended to the layer
                           // that round was for. All holders in a round share one layer and one
                           // input array, so reading both from the first holder is enough, and
                           // that array is freed once every job has finished.
                           int layer = outJobs[0].Layer;
                           NativeArray<Matrix4x4> m = outJobs[0].Job.Matrices;
                           foreach (var job in outJobs)
                           {
                              var handle = job.Handle;
                              handle.Complete(); // complete in order
                              var outM = job.Job.OutMatrices;
                              var cellId = job.CellID;
                              // append data
                              Cells[cellId].Matrices[layer].AddRange(outM);
                              outM.Dispose();
                           }
                           m.Dispose();
                           outJobs.Clear();
                           outJobs = null;
                        }

                        outJobs = new List<DistributionJobHolder>();

                        // Schedules one job per non-empty cell, all reading the same matrices
                        // concurrently. They keep running while the loop moves on to the next
                        // prefab or mesh, overlapping with the next GPU dispatch.
                        for (int c = 0; c < Cells.Length; c++)
                        {
                           if (!Cells[c].Empty)
                           {
                              outJobInit = true;
                              var cellJob = new MatrixDistributionJob
                              {
                                 Matrices = outLocalMatrices,
                                 OutMatrices = new NativeList<Matrix4x4>(512, Allocator.Persistent),
                                 CellBounds = Cells[c].Bounds
                              };
                              var handle = cellJob.Schedule();
                              var jobHolder = new DistributionJobHolder
                              {
                                 Handle = handle,
                                 Job = cellJob,
                                 Layer = j,
                                 CellID = c
                              };
                              outJobs.Add(jobHolder);
                           }
                        }

                     }
                     else
                     {
                        outLocalMatrices.Dispose();
                     }
                     // Every per-prefab GPU buffer is freed here; only weightsBuffer and intervals
                     // live for the whole mesh.
                     output.Dispose();
                     heightFilter.Dispose();
                     angleFilter.Dispose();
                     slopeFilter.Dispose();
                     randomization.Dispose();
                     localVertsBuffer.Dispose();
                     normalsBuffer.Dispose();
                     trianglesBuffer.Dispose();
                     intervalsBuffer.Dispose();

                     weightNoise.Dispose();
                     heightNoise.Dispose();
                     slopeNoise.Dispose();
                     angleNoise.Dispose();

                  }//pointCount != 0

               }
            }
            intervals.Dispose();
            weightsBuffer.Dispose();


         }
         // add even last one

         if (outJobInit)
         {
            // After the last mesh the final round is still pending. It is drained the same way, so
            // its matrices reach the cells and its native memory is freed.
            int layer = outJobs[0].Layer;
            NativeArray<Matrix4x4> m = outJobs[0].Job.Matrices;
            foreach (var job in outJobs)
            {
               var handle = job.Handle;
               handle.Complete(); // complete in order
               var outM = job.Job.OutMatrices;
               var cellId = job.CellID;
               // append data
               Cells[cellId].Matrices[layer].AddRange(outM);
               outM.Dispose();
            }
            m.Dispose();
            outJobs.Clear();
            outJobs = null;
         }
      }


      /// <summary>
      /// Copies into OutMatrices, in input order, the matrices whose translation (GetPosition) lies
      /// inside CellBounds. An instance outside every cell is not stored anywhere.
      /// </summary>
      [BurstCompile]
      struct MatrixDistributionJob : IJob
      {
         [ReadOnly]
         public NativeArray<Matrix4x4> Matrices;
         public Bounds CellBounds;
         public NativeList<Matrix4x4> OutMatrices;

         public void Execute()
         {
            for (int i = 0; i < Matrices.Length; i++)
            {
               if (CellBounds.Contains(Matrices[i].GetPosition()))
               {
                  OutMatrices.Add(Matrices[i]);
               }
            }
         }
      }


      /// <summary>
      /// Keeps a job's handle together with a copy of the job struct. The copy's native containers
      /// refer to the same memory, so OutMatrices can be read through it once Handle completes.
      /// Layer is the prefab index and CellID the index into Cells.
      /// </summary>
      struct DistributionJobHolder
      {
         public JobHandle Handle;
         public MatrixDistributionJob Job;

         public int Layer;

         public int CellID;
      }
   }

   /// <summary>
   /// A mesh paired with the transform that places it in the world, used for the cell bounds tests
   /// and for sampling. Entries with a null mesh or transform are skipped during distribution.
   /// </summary>
   [Serializable]
   public class MeshData
   {
      public Mesh mesh;
      public Transform transform;
   }

}
