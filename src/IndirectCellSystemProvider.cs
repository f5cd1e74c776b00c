/*
 * Keeps a bounding box and a grid of X by Y by Z cell patches that divides it for loading and
 * drawing. The grid object is created lazily and set up when the component enables. Any change to
 * the patch counts or bounds unregisters everything and rebuilds the grid before the change event
 * fires. Disabling or destroying disposes the grid and removes this provider from the shared
 * renderer.
 */
using Unity.Mathematics;
using UnityEngine;

namespace DraroTia.FoliageRendering
{
    [ExecuteAlways]
    [HelpURL("https://docs.example/category/assets/")]
    public abstract class IndirectCellSystemProvider : IndirectProviderBase
    {
        protected Bounds _bounds;
        protected CellSystem _cellSystem = null;
        protected int _cellPatchXCount = 1;
        protected int _cellPatchYCount = 1;
        protected int _cellPatchZCount = 1;
        public System.Action OnCellPatchSizeChange = null;

        public override Bounds Bounds { get { return _bounds; } }
        /// <summary>
        /// Created on first read with this provider's ID, and created again after OnDisable has
        /// disposed and cleared it.
        /// </summary>
        protected CellSystem CellSystem
        {
            get
            {
                if (_cellSystem == null)
                    _cellSystem = new CellSystem(ID);

                return _cellSystem;
            }
        }

        public virtual int CellPatchXCount
        {
            get { return _cellPatchXCount; }
            set 
            { 
                // Assigning the current value does nothing; any other value triggers a full
                // unregister and grid rebuild.
                if (_cellPatchXCount != value)
                {
                    _cellPatchXCount = value; 
                    CellPatchSizeChange();
                }
            }
        }
        public virtual int CellPatchYCount
        {
            get { return _cellPatchYCount; }
            set
            {
                if (_cellPatchYCount != value)
                {
                    _cellPatchYCount = value;
                    CellPatchSizeChange();
                }
            }
        }
        public virtual int CellPatchZCount
        {
            get { return _cellPatchZCount; }
            set
            {
                if (_cellPatchZCount != value)
                {
                    _cellPatchZCount = value;
                    CellPatchSizeChange();
                }
            }
        }


        /// <summary>
        /// Unregister rebuilds the grid from the current counts and bounds, so listeners run only
        /// after the new grid exists.
        /// </summary>
        protected virtual void CellPatchSizeChange()
        {
            Unregister();
            if (OnCellPatchSizeChange != null)
                OnCellPatchSizeChange();
        }

        /// <summary>
        /// Sets the fields directly rather than through the properties, so the rebuild happens once
        /// instead of once per changed axis.
        /// </summary>
        public void SetCellPatchSize(int x, int y, int z, Bounds bounds)
        {
            _cellPatchXCount = x;
            _cellPatchYCount = y;
            _cellPatchZCount = z;
            _bounds = bounds;

            CellPatchSizeChange();
        }

        protected override void OnEnable()
        {
            this.CellSystem.SetupCells(CellPatchXCount, CellPatchYCount, CellPatchZCount, Bounds, false);
            base.OnEnable();
        }

        protected override void OnDisable()
        {
            // Unity's equality reports a destroyed component as null. OnDestroy also routes here,
            // so this can run twice; the _cellSystem null check makes the later pass skip the
            // dispose.
            if (this == null)
                return;
            if (_cellSystem != null)
            {
                _cellSystem.Dispose();
                _cellSystem = null;
            }
            if (IndirectRenderer.hasInstance)
                IndirectRenderer.instance.Unregister(ID);
        }

        /// <summary>
        /// After the first pass, runs the load pass again without a full refresh when the
        /// cameras' nearness to its cells has changed: Streaming unloads and loads cells, AtLoad keeps
        /// them, and the visible cells recombine.
        /// </summary>
        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (Enabled && !NeedsRefresh && !IsRefreshing && IndirectRenderer.hasInstance && _cellSystem != null &&
                _cellSystem.VisibilityChanged(IndirectRenderer.instance.CameraData, MaxDistance, UnloadDistance,
                    IndirectDrawManager.instance.detailDrawType.cachingMode == CachingMode.Streaming))
            {
                IndirectRenderer.instance.Unregister(ID);
                LoadUnloadDraws(false, PropertyBlock);
            }
        }

        protected virtual void OnDestroy()
        {
            // fan out so there's one function for the code rather than these two
            OnDisable();
        }

        public override void Unregister()
        {
            base.Unregister();
            // Old cells are released first, then a fresh grid is built with the current counts so
            // the provider stays usable.
            this.CellSystem.UnregisterCells();
            this.CellSystem.SetupCells(CellPatchXCount, CellPatchYCount, CellPatchZCount, Bounds, false);
        }

    }
}
