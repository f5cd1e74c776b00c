/*
 * Base component for anything that feeds instances to the indirect renderer, deciding each frame
 * whether to rebuild its draws. A rebuild is requested by setting _needsRefresh through Refresh,
 * OnEnable or a queued transform change. TryRefresh, called from Update, LateUpdate and
 * FixedUpdate, acts only in the configured timing and at most once per frame: it unregisters,
 * fires OnPreRefresh, then calls LoadUnloadDraws. LoadUnloadDraws proceeds only when ShouldDraw
 * holds and then clears the request. LateUpdate ends each frame by resetting the per-frame flag.
 */
using UnityEngine;
using Unity.Mathematics;

namespace DraroTia.FoliageRendering
{
	[ExecuteAlways, HelpURL("https://assets.example/category/assets/")]
	public abstract class IndirectProviderBase : MonoBehaviour, IProvider
	{
		public System.Action<IndirectProviderBase> OnPreRefresh;
		protected static Bounds _DEFAULT_BOUNDS = new Bounds(Vector3.zero, Vector3.one);

		[SerializeField, Tooltip("When True, immediately refreshes all tree and detail instances (regardless of distance)")]
		protected bool _forceRefreshOnEnable = false;

		[SerializeField, Tooltip("What Update function should this Provider be processed in?")]
		protected UpdateTiming _updateTiming = UpdateTiming.LateUpdate;

		[SerializeField, Tooltip("When true, changing this object's Transform will cause tree and detail instance updating.")]
		protected bool _updateOnTransformChanged = false;

		/// <summary>
		/// A transform change moves from None to Queued when detected, from Queued to Completed
		/// when drawn, and back to None at the end of LateUpdate.
		/// </summary>
		public enum ChangeState { None, Queued, Completed }
		protected ChangeState _transformChangeState = ChangeState.None;
		
		protected bool _hasRefreshedThisFrame = false;

		public bool ForceRefreshOnEnable { get { return _forceRefreshOnEnable; } }

		protected MaterialPropertyBlock _propertyBlock;

		public MaterialPropertyBlock PropertyBlock
		{
			get {
				if (_propertyBlock == null) {
					_propertyBlock = new MaterialPropertyBlock();
				}

				return _propertyBlock;
			}

			set
			{
				_propertyBlock = value;
			}
		}

		/// <summary>
		/// The instance ID as text, used as this provider's key when registering with and
		/// unregistering from the renderer.
		/// </summary>
		public string ID { get { return GetInstanceID().ToString();} }
		
		public virtual DrawType DrawType { get { return DrawType.Detail; } }

		protected bool _needsRefresh = false;
		
		public virtual bool NeedsRefresh { get { return _needsRefresh; } }

		protected bool _isRefreshing = false;
		
		public bool IsRefreshing { get { return _isRefreshing; } }
		
		/// <summary>
		/// The setter changes only the component flag, so the getter can still return false while
		/// the GameObject is inactive.
		/// </summary>
		public virtual bool Enabled {
			get {
				return enabled && gameObject.activeInHierarchy;
			}

			set {
				enabled = value;
			}
		}

		public virtual Bounds Bounds { get { return new Bounds(); } }

		public virtual Vector3 Position { get { return transform.position; } }
		
		protected virtual float MaxDistance {
			get {
				return IndirectDrawManager.instance.FindMaxDrawDistance(DrawType, null);
			}
		}
		
		protected virtual float CacheDistance {
			get {
				if (IndirectDrawManager.instance == null) {
					return 256;
				}
				return IndirectDrawManager.instance.FindCacheDistance(DrawType);
			}
		}
		
		/// <summary>
		/// With cache distance zero or more, this is max plus cache. For example, 80 + 256 = 336.
		/// </summary>
		protected virtual float UnloadDistance {
			get {
				float maxDistance = this.MaxDistance;
				
				return math.max(maxDistance, maxDistance + this.CacheDistance);
			}
		}
		
		public virtual bool InDrawDistance {
			get {
				if (IndirectRenderer.hasInstance == false) {
					return false;
				}
				
				return IndirectRenderer.instance.BoundsInDrawDistance(Bounds, Position, UnloadDistance);
			}
		}

		protected virtual bool _DEBUG_REFRESH { get { return true; } }
		
		private void DebugRefresh(string msg, Object context)
		{
		}
		
		/// <summary>
		/// Draws are skipped while refreshing, without a renderer, while already registered under
		/// this ID, or when distance checks are on and the bounds lie beyond the unload distance.
		/// </summary>
		protected virtual bool ShouldDraw
		{
			get {
				if (IsRefreshing) {
					return false;
				}
				
				if (IndirectRenderer.hasInstance == false)  {
					return false;
				}
				
				if (IndirectRenderer.instance.IsRegistered(ID)) {
					return false;
				}

				// check distance every frame
				if (IndirectRenderer.CheckDistance && !InDrawDistance) {
					return false;
				}
				
				return true;
			}
		}

		protected virtual int ObjectLayer { get { return gameObject.layer; } }
		
		/// <summary>
		/// Clears the once-per-frame guard and, when a transform change has been drawn, rearms
		/// change detection.
		/// </summary>
		public virtual void ResolveFrameTrack()
		{
			_hasRefreshedThisFrame = false;

			if (_transformChangeState == ChangeState.Completed) {
				_transformChangeState = ChangeState.None;
				
				ResetTransformChanges();
			}
		}

		public bool IsTimingMatch(UpdateTiming current)
		{
			return IsTimingMatch(current, _updateTiming);
		}
		public bool IsTimingMatch(UpdateTiming current, UpdateTiming reference)
		{
			return current == reference;
		}

		public virtual bool TransformChanged {
			get {
				return this.transform.hasChanged;
			}
		}
		
		public virtual void ResetTransformChanges()
		{
			this.transform.hasChanged = false;
		}
		
		/// <summary>
		/// Queues at most one change per cycle, and only when _updateOnTransformChanged is set.
		/// </summary>
		public virtual void QueueTransformChange()
		{
			if (_updateOnTransformChanged && _transformChangeState == ChangeState.None) {
				_needsRefresh = true;
				
				_transformChangeState = ChangeState.Queued;
			}
		}
		
		/// <summary>
		/// forceImmediate bypasses both the timing and once-per-frame checks. The result is true
		/// whenever a load was attempted, even if ShouldDraw then rejected it.
		/// </summary>
		public virtual bool TryRefresh(UpdateTiming current, bool forceImmediate = false)
		{
			if (!Enabled) {
				return false;
			}

			if (!forceImmediate && !this.IsTimingMatch(current)) {
				return false;
			}

			if (!forceImmediate && _hasRefreshedThisFrame) {
				return false;
			}

			if (this.NeedsRefresh || forceImmediate  || (_updateOnTransformChanged && _transformChangeState == ChangeState.Queued)) {
				Unregister();

				if (OnPreRefresh != null) {
					OnPreRefresh(this);
				}
				
				this.LoadUnloadDraws(false, this.PropertyBlock);

				return true;
			}
			
			return false;
		}

		protected virtual void OnEnable()
		{
			if (_forceRefreshOnEnable) {
				Refresh(true);
			}
			else {
				_needsRefresh = true;	
			}		
		}
		
		protected virtual void OnDisable()
		{
			// Unity's overloaded equality reports a destroyed component as null.
			if (this == null)
			{
				return;
			}
			
			if (IndirectRenderer.hasInstance) {
				IndirectRenderer.instance.Unregister(ID);	
			}
		}

		[ExecuteInEditMode]
		protected virtual void Update()
		{
			// Transform changes are only detected here, but the queued refresh runs in whichever
			// timing matches _updateTiming.
			if (TransformChanged) {
				QueueTransformChange();
			}
			
			TryRefresh(UpdateTiming.Update);
		}

		[ExecuteInEditMode]
		protected virtual void LateUpdate()
		{
			this.TryRefresh(UpdateTiming.LateUpdate);
			
			ResolveFrameTrack();
		}
		
		[ExecuteInEditMode]
		protected virtual void FixedUpdate()
		{
			this.TryRefresh(UpdateTiming.FixedUpdate);
		}

		public virtual void Refresh(bool forceImmediate = false)
		{
			_needsRefresh = true;
			
			if (forceImmediate) {
				// The Disabled timing is never matched; the forced flag is what lets this call
				// through.
				TryRefresh(UpdateTiming.Disabled, true);
			}
			
		}

		public virtual void Unregister()
		{
			if (IndirectRenderer.hasInstance) {
				IndirectRenderer.instance.Unregister(ID);
			}
		}

		/// <summary>
		/// Marks the request as handled for this frame and moves a queued transform change to
		/// Completed.
		/// </summary>
		protected void IncrementDrawState()
		{
			_needsRefresh = false;
			_hasRefreshedThisFrame = true;
		
			if (_updateOnTransformChanged && _transformChangeState == ChangeState.Queued) {
				_transformChangeState = ChangeState.Completed;
			}
			
			ResetTransformChanges();
		}
		
		public virtual void LoadUnloadDraws(bool skipDistanceCheck = false, MaterialPropertyBlock sharedBlock = null)
		{
			if (!ShouldDraw) {
				return;
			}
			
			IncrementDrawState();
		}
		
		/// <summary>
		/// Builds world-space bounds with terrain size and centre at position plus half size. For
		/// example, position (100,0,200) and size (1000,600,1000) give centre (600,300,700).
		/// </summary>
		public Bounds BoundsForTerrain(Terrain terrain)
		{
			if (terrain == null || terrain.terrainData == null) {
				return new Bounds();
			}

			Bounds data = terrain.terrainData.bounds;
			data.size = terrain.terrainData.size;
			
			Vector3 center = terrain.transform.position;
			center = center + data.extents;
			data.center = center;
			
			return data;
		}
	}
}
