/*
 * Stores per-vertex painting weights for trees and details as stacked channels: each channel is a
 * block of VertexCount floats laid end to end, so the weight for vertex v in channel c sits at
 * VertexCount * c + v. The paint, erase and get methods build missing native buffers on demand
 * through PrepareVertices, and the paint and get methods add channels when an id reaches past the
 * current count. BeforeSerialize moves the native buffers into managed arrays and disposes them,
 * and Deserialize copies those arrays back and clears them. The serialized channel counts size any
 * buffer that is rebuilt after loading.
 */
using System;
using Unity.Collections;
using UnityEngine;

namespace DraroTia.FoliageRendering
{
    [Serializable]
    public class PaintData
    {
        public Transform parentTransform;

        // This is cool though and allows us to have some of our contract
        // without actually having a strong dependency.
        public IndirectProviderBase parentProvider;

        // NATIVE buffers
        public NativeArray<float> treeDensities;
        public NativeArray<float> detailDensities;

        // SERIALIZED buffers
        public float[] serializedTreeDensities;
        public float[] serializedDetailDensities;

        // Labels for serialized version
        [SerializeField] int treeChannels;
        /// <summary>
        /// These counts are the per-vertex multipliers for every buffer size, so they must match
        /// the channel blocks held in the native and serialized arrays.
        /// </summary>
        [SerializeField] int detailChannels;

        /// <summary>
        /// Vertex coutn of the mesh/terrain these are
        /// associated with.
        /// </summary>
        public int VertexCount;

        /// <summary>
        /// Constructor, creates paint data and allocates a default set of
        /// weight maps.
        /// </summary>
        /// <param name="vertCount"></param>
        public PaintData(int vertCount, IndirectProviderBase provider)
        {
            parentProvider = provider;
            VertexCount = vertCount;
            // The counts start at zero, so each of the two calls below raises its count to one and
            // allocates a single channel of VertexCount floats.
            treeChannels = 0;
            detailChannels = 0;
            
            AddTreeChannel();
            AddDetailChannel();
        }
        
        /// <summary>
        /// The buffers are sized from the stored channel counts, and Deserialize then fills them
        /// from any managed arrays left by serialization.
        /// </summary>
        void PrepareVertices()
        {
            if (!treeDensities.IsCreated)
                treeDensities = new NativeArray<float>(VertexCount * treeChannels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            if (!detailDensities.IsCreated)
                detailDensities = new NativeArray<float>(VertexCount * detailChannels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            Deserialize();
        }

        /// <summary>
        /// Grows the tree buffer by one channel and keeps the old channels at the front. With
        /// VertexCount 100 and two channels, the 200 existing floats are copied into a new
        /// 300-float buffer, and indices 200 to 299 form the new channel.
        /// </summary>
        void AddTreeChannel()
        {
            treeChannels++;
            // add a chanenl to the array
            if (treeDensities.IsCreated)
            {
                // copy current state
                NativeArray<float> tmp = new NativeArray<float>(treeDensities.Length, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                // The old buffer is copied into a temporary one before disposal, because its
                // contents are needed again after the larger buffer is allocated.
                tmp.CopyFrom(treeDensities);
                treeDensities.Dispose();

                // Default allocation options clear the memory, so the new channel starts at zero
                // unless the block below sets it to one.
                treeDensities = new NativeArray<float>(VertexCount * treeChannels, Allocator.Persistent);
                NativeArray<float>.Copy(tmp,0, treeDensities,0, tmp.Length);
                tmp.Dispose();
            }
            else
            {
                treeDensities = new NativeArray<float>(VertexCount * treeChannels, Allocator.Persistent);
            }

            // if we have no detail channels, we want default to be
            // the tree, so we just set all the weights that we added
            // to 1... so the detail copies the tree.
            if (detailChannels <= 1 && parentProvider is MeshTreeProvider mtp)
            {
                // The new channel is filled with 1 only when the provider is a MeshTreeProvider,
                // there is at most one detail channel, and the provider reports filters for the
                // new channel index.
                if (mtp.HasFiltersForDetail(treeChannels-1))
                {
                    // Channel c covers indices c * VertexCount up to (c + 1) * VertexCount - 1.
                    // For example, with c = 1 and VertexCount = 100 the range is 100 to 199.
                    for (int v = (treeChannels-1) * VertexCount; v < (treeChannels) * VertexCount; v++)
                    {
                        treeDensities[v] = 1.0f;
                    }
                }
            }
        }
        // Add a new stacked channel
        void AddDetailChannel()
        {
            // Follows the same grow-and-copy steps as AddTreeChannel.
            detailChannels++;
            if (detailDensities.IsCreated)
            {
                // copy current state
                NativeArray<float> tmp = new NativeArray<float>(detailDensities.Length, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                tmp.CopyFrom(detailDensities);
                detailDensities.Dispose();

                detailDensities = new NativeArray<float>(VertexCount * detailChannels, Allocator.Persistent);
                NativeArray<float>.Copy(tmp, 0, detailDensities, 0, tmp.Length);
                tmp.Dispose();
            }
            else
            {
                detailDensities = new NativeArray<float>(VertexCount * detailChannels, Allocator.Persistent);
            }

            // Unlike the tree case, this fill to 1 does not depend on the channel count of the
            // other buffer.
            if (parentProvider is MeshDetailProvider mdp)
            {
                if (mdp.HasFiltersForDetail(detailChannels-1))
                {
                    for (int v = (detailChannels-1) * VertexCount; v < (detailChannels) * VertexCount; v++)
                    {
                        detailDensities[v] = 1.0f;
                    }
                }
            }
        }

        /// <summary>
        /// An id at or beyond the count adds id - treeChannels + 1 channels. With 2 channels and id
        /// 4, three channels are added, for a total of 5.
        /// </summary>
        public void PaintTree(int vertex, int id, float weight)
        {
            if (!treeDensities.IsCreated)
                PrepareVertices();
            if (id >= treeChannels)
            {
                for (int i = 0, n = (id - treeChannels) + 1; i < n; i++)
                {
                    AddTreeChannel();
                }
            }
            // erase all covering weights
            EraseTreeWeights(vertex);
            // All tree channels were zeroed at this vertex first, so after painting only channel
            // id holds a tree weight there.
            treeDensities[(VertexCount * id) + vertex] = weight;
        }

        /// <summary>
        /// Grows the detail channels the same way PaintTree does for tree channels.
        /// </summary>
        public void PaintDetail(int vertex, int id, float weight)
        {
            if (!detailDensities.IsCreated)
                PrepareVertices();
            if (id >= detailChannels)
            {
                for (int i = 0, n = (id - detailChannels) + 1; i < n; i++)
                {
                    AddDetailChannel();
                }
            }
            // NOTE: we don't erase detail since in the runtime, tree can paint over
            detailDensities[(VertexCount * id) + vertex] = weight;
        }

        /// <summary>
        /// Clears this vertex in every tree channel, and vertex must be below VertexCount.
        /// </summary>
        public void EraseTreeWeights(int vertex)
        {
            if (!treeDensities.IsCreated)
                PrepareVertices();
            for (int i = 0; i< treeChannels; i++)
            {
                treeDensities[(VertexCount * i) + vertex] = 0.0f;
            }
        }

        public void EraseDetailWeights(int vertex)
        {
            if (!detailDensities.IsCreated)
                PrepareVertices();
            for (int i = 0; i < detailChannels; i++)
            {
                detailDensities[(VertexCount * i) + vertex] = 0.0f;
            }
        }

        /// <summary>
        /// No channel is added here, so id must already be below treeChannels.
        /// </summary>
        public void EraseSelectTree(int vertex, int id)
        {
            if (!treeDensities.IsCreated)
                PrepareVertices();
            treeDensities[(VertexCount * id) + vertex] = 0.0f;
        }

        public void EraseSelectDetail(int vertex, int id)
        {
            if (!detailDensities.IsCreated)
                PrepareVertices();
            detailDensities[(VertexCount * id) + vertex] = 0.0f;
        }

        /// <summary>
        /// An id past the count adds channels and returns 0 without reading the buffer.
        /// </summary>
        public float GetTreeWeight(int vertex, int id)
        {
            if (!treeDensities.IsCreated)
            {
                PrepareVertices();
            }
            if (id >= treeChannels)
            {
                for (int i = 0, n = (id - treeChannels)+1; i < n; i++)
                {
                    AddTreeChannel();
                }
                return 0.0f;
            }
            return treeDensities[(VertexCount * id) + vertex];
        }

        public float GetDetailWeight(int vertex, int id)
        {
            if (!detailDensities.IsCreated)
            {
                PrepareVertices();
            }
            if (id >= detailChannels)
            {
                for (int i = 0, n = (id - detailChannels)+1; i < n; i++)
                {
                    AddDetailChannel();
                }
                return 0.0f;
            }
            return detailDensities[(VertexCount * id) + vertex];
        }

        /// <summary>
        /// After this call the native buffers are no longer created, so the next paint, erase or
        /// get call rebuilds them from the managed arrays through PrepareVertices.
        /// </summary>
        public void BeforeSerialize()
        {
            if (treeDensities.IsCreated)
            {
                serializedTreeDensities = new float[VertexCount * treeChannels];
                NativeArray<float>.Copy(treeDensities, serializedTreeDensities);
                treeDensities.Dispose();
            }
            if (detailDensities.IsCreated)
            {
                serializedDetailDensities = new float[VertexCount * detailChannels];
                NativeArray<float>.Copy(detailDensities, serializedDetailDensities);
                detailDensities.Dispose();
            }
        }

        /// <summary>
        /// Managed data is copied only when it is non-empty. Each array is then set to null, so a
        /// later call does not overwrite newer native weights with stale data.
        /// </summary>
        public void Deserialize()
        {
            if (serializedTreeDensities != null && serializedTreeDensities.Length > 0)
            {
                if (!treeDensities.IsCreated)
                    treeDensities = new NativeArray<float>(VertexCount * treeChannels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                // This copy needs the managed array length to equal VertexCount * treeChannels,
                // which holds when the array was written by BeforeSerialize with the same counts.
                NativeArray<float>.Copy(serializedTreeDensities, treeDensities);
                serializedTreeDensities = null;
            }
            if (serializedDetailDensities != null && serializedDetailDensities.Length > 0)            
            {
                if (!detailDensities.IsCreated)
                    detailDensities = new NativeArray<float>(VertexCount * detailChannels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                NativeArray<float>.Copy(serializedDetailDensities, detailDensities);
                serializedDetailDensities = null;
            }
        }

    }
}
