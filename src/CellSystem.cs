/*
 * A grid of cells that the detail providers load and draw. The cells array holds two entries per
 * cell: the first half are the centres, the second half the extents, with index = x + y * xs +
 * z * xs * ys. Each cell has a loader whose entries are the draws loaded for it. Visibility is
 * the nearest camera's distance to a cell's box against the draw and unload distances. Combining
 * merges the entries of one prototype across the loaded cells near a camera into a single draw
 * and registers that list with the renderer under this system's id.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace DraroTia.FoliageRendering
{
    public class CellSystem
    {
        public class CellLoader
        {
            public bool loaded;
            public List<Draw> entries = new List<Draw>();

            /// <summary>
            /// Releases the entries; the loader can load again.
            /// </summary>
            public void Dispose()
            {
                foreach (var entry in entries)
                    entry.Dispose();
                entries.Clear();
                loaded = false;
            }
        }

        public class ParamSet
        {
            public RenderParams renderParams;
            public DrawOptions drawOptions;
        }

        private string _id;
        private bool[] _visible = new bool[0];
        private bool[] _unload = new bool[0];

        public NativeArray<float3> cells;
        public CellLoader[] cellLoaders = new CellLoader[0];
        public Dictionary<GameObject, ParamSet> paramSets = new Dictionary<GameObject, ParamSet>();

        public CellSystem(string id)
        {
            _id = id;
        }

        private int CellCount { get { return cells.IsCreated ? cells.Length / 2 : 0; } }

        public void SetupCells(int x, int y, int z, Bounds bounds, bool releaseCells = true)
        {
            if (releaseCells)
            {
                foreach (var loader in cellLoaders)
                    loader.Dispose();
            }
            if (cells.IsCreated)
                cells.Dispose();

            int count = x * y * z;
            cells = new NativeArray<float3>(count * 2, Allocator.Persistent);
            cellLoaders = new CellLoader[count];
            _visible = new bool[count];
            _unload = new bool[count];
            var size = new Vector3(bounds.size.x / x, bounds.size.y / y, bounds.size.z / z);
            for (int i = 0; i < count; i++)
            {
                var cell = new Vector3(i % x + 0.5f, (i / x) % y + 0.5f, (i / (x * y)) % z + 0.5f);
                cells[i] = bounds.min + Vector3.Scale(size, cell);
                cells[count + i] = size * 0.5f;
                cellLoaders[i] = new CellLoader();
            }
        }

        private float NearestCameraDistance(in CameraData cameraData, int i)
        {
            var box = new Bounds(cells[i], (Vector3)cells[CellCount + i] * 2f);
            float nearest = float.PositiveInfinity;
            for (int c = 0; c < cameraData.Count; c++)
                nearest = math.min(nearest, Mathf.Sqrt(box.SqrDistance(cameraData.position[c])));
            return nearest;
        }

        /// <summary>
        /// True when any cell's potentially visible state changed since the last call.
        /// </summary>
        public bool ComputeCellVisibility(in CameraData cameraData, float maxDistance, float unloadDistance)
        {
            bool changed = false;
            for (int i = 0; i < CellCount; i++)
            {
                float distance = NearestCameraDistance(cameraData, i);
                bool visible = distance <= maxDistance;
                changed |= visible != _visible[i];
                _visible[i] = visible;
                _unload[i] = distance > unloadDistance;
            }
            return changed;
        }

        /// <summary>
        /// True when a pass now would find another potentially visible state than the last call
        /// stored, or, when loaded cells unload, a loaded cell past the unload distance. Nothing
        /// is stored, so the pass still sees the change.
        /// </summary>
        public bool VisibilityChanged(in CameraData cameraData, float maxDistance, float unloadDistance, bool unloadLoaded)
        {
            for (int i = 0; i < CellCount; i++)
            {
                float distance = NearestCameraDistance(cameraData, i);
                if ((distance <= maxDistance) != _visible[i] || unloadLoaded && cellLoaders[i].loaded && distance > unloadDistance)
                    return true;
            }
            return false;
        }

        public bool IsPotentiallyVisible(int i)
        {
            return _visible[i];
        }

        public bool NeedUnload(int i)
        {
            return _unload[i];
        }

        public void CombineVisibleAndDraw(in CameraData cameraData, float maxDistance)
        {
            var merged = new Dictionary<GameObject, NativeList<Matrix4x4>>();
            var bounds = new Dictionary<GameObject, Bounds>();
            for (int i = 0; i < CellCount; i++)
            {
                if (!cellLoaders[i].loaded || NearestCameraDistance(cameraData, i) > maxDistance)
                    continue;
                foreach (var entry in cellLoaders[i].entries)
                {
                    if (!merged.TryGetValue(entry.prefab, out var list))
                    {
                        list = new NativeList<Matrix4x4>(entry.matrices.Length, Allocator.Persistent);
                        merged[entry.prefab] = list;
                        bounds[entry.prefab] = entry.bounds;
                    }
                    list.AddRange(entry.matrices);
                    var b = bounds[entry.prefab];
                    b.Encapsulate(entry.bounds);
                    bounds[entry.prefab] = b;
                }
            }

            var draws = new List<Draw>();
            foreach (var pair in merged)
            {
                var set = paramSets[pair.Key];
                Draw.AddToDrawList(pair.Key, draws, pair.Value, set.renderParams, bounds[pair.Key], set.drawOptions, Matrix4x4.identity, true);
            }
            if (draws.Count > 0)
                IndirectRenderer.instance.Register(_id, draws);
            else if (IndirectRenderer.hasInstance)
                IndirectRenderer.instance.Unregister(_id);

            // Register has copied the matrices.
            foreach (var list in merged.Values)
                list.Dispose();
        }

        public void UnregisterCells()
        {
            foreach (var loader in cellLoaders)
                loader.Dispose();
            if (IndirectRenderer.hasInstance)
                IndirectRenderer.instance.Unregister(_id);
        }

        public void Dispose()
        {
            UnregisterCells();
            if (cells.IsCreated)
                cells.Dispose();
            cellLoaders = new CellLoader[0];
        }
    }
}
