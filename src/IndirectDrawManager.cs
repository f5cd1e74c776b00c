/*
 * Keeps one scene-wide manager that holds draw settings for trees, details and objects, and
 * answers providers' lookups for draw options, maximum distance, cache distance and bounds. The
 * static accessor reuses a cached manager, or finds one in the scene, or creates one. Any other
 * manager that wakes merges its overrides and terrains into that instance and then destroys its
 * own GameObject. On Start the manager gathers every provider component in the scene and refreshes
 * the enabled ones. Each lookup picks one of three settings objects by DrawType, and any other
 * value falls back to the object settings.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DraroTia.FoliageRendering {
	
	[ExecuteAlways, HelpURL("https://assets.example/category/assets/")]
	public class IndirectDrawManager : MonoBehaviour
	{
		private static IndirectDrawManager _instance;
		public static bool hasInstance {
			get { return _instance != null; }
		}
		/// <summary>
		/// Resolves the singleton in three steps: the cached reference, then the first manager
		/// found in the scene, then a new GameObject carrying a fresh manager. Callers therefore
		/// always get a manager back.
		/// </summary>
		public static IndirectDrawManager instance {
			get {
				if (_instance == null) {
					_instance = GameObject.FindFirstObjectByType<IndirectDrawManager>();
					if (_instance == null) {
						_instance = new GameObject("Indirect Draw Manager").AddComponent<IndirectDrawManager>();
					}
				}
				return _instance;
			}
		}

		/// <summary>
		/// The assignment exists only to run the getter, so that calling this forces the scene
		/// lookup or the creation of a manager.
		/// </summary>
		public static void EnsureExists()
		{
			if (_instance == null) {
				_instance = instance;
			}
		}

		void Awake()
		{
			EnsureExists();
			
			// A manager that is not the cached instance pushes its settings into the instance and
			// destroys its whole GameObject, so only one manager survives. The survivor makes sure
			// an IndirectRenderer sits beside it.
			if (_instance != this) {
				CollateOverridesWithInstance();
				Destroy(this.gameObject);
			}
			else if (GetComponent<IndirectRenderer>() == null) {
				gameObject.AddComponent<IndirectRenderer>();
			}
		}

		void Start()
		{
			RefreshAllProviders();
		}

		// This method is meant to be used when a new IndirectDrawManager is spawned and the scene execute order is 
		// configured to execute that script BEFORE the default IndirectDrawManager instance
		// This will force any differing settings in a new IndirectDrawManager to be collated with the current instance IndirectDrawManager
		// This can be useful for setting different Quality Presets. 
		private void CollateOverridesWithInstance()
		{
			// When both managers have an override for the same prefab, CollateInto keeps the
			// instance's entry.
			treeDrawType.CollateInto(instance.treeDrawType);
			detailDrawType.CollateInto(instance.detailDrawType);
			objectDrawType.CollateInto(instance.objectDrawType);
			
			// Terrains are merged by reference, and Contains keeps each terrain in the instance
			// list once.
			int terrainCount = terrains.Count;
			for (int i = 0; i < terrainCount; i++) {
				Terrain t = terrains[i];

				if (!instance.terrains.Contains(t)) {
					instance.terrains.Add(t);	
				}
			}
		}

		/// <summary>
		/// Rebuilds the list from every terrain the scene search returns. Any terrain without a
		/// TerrainFoliageProvider gets one added, so every listed terrain carries a provider
		/// afterwards.
		/// </summary>
		public void RefreshTerrains()
		{
			if (terrains != null) {
				terrains.Clear();	
			}
			
			Terrain[] activeTerrains = GameObject.FindObjectsByType<Terrain>(FindObjectsSortMode.None);

			foreach (Terrain t in activeTerrains)
			{
				if (t.GetComponent<TerrainFoliageProvider>() == null) {
					t.gameObject.AddComponent<TerrainFoliageProvider>();
				}

				terrains.Add(t);
			}
		}
		
		/// <summary>
		/// forceProviderEnabled only sets the component's enabled flag. Enabled also requires the
		/// GameObject to be active in the hierarchy, so a provider on an inactive object is still
		/// skipped even when forced.
		/// </summary>
		private void RefreshProvider(IndirectProviderBase pro, bool forceProviderEnabled = false, bool forceImmediate = false)
		{
			if (!pro.Enabled && forceProviderEnabled) {
				pro.Enabled = true;
			}
			
			if (pro.Enabled) {
				pro.Refresh(forceImmediate);	
			}
		}

		/// <summary>
		/// Walks only the cached list, so providers added since the last full scan are not reached.
		/// </summary>
		public void RefreshExistingProviders(bool forceProviderEnabled = false, bool forceImmediate = false)
		{
			foreach (IndirectProviderBase pro in providers)
			{
				RefreshProvider(pro, forceProviderEnabled, forceImmediate);
			}
		}

		/// <summary>
		/// Clears and rebuilds the list. GetComponents also collects sibling providers on the same
		/// GameObject, and Contains keeps each component in the list once.
		/// </summary>
		public void RefreshAllProviders(bool forceProviderEnabled = false, bool forceImmediate = false)
		{
			if (providers != null) {
				providers.Clear();	
			}
			
			IndirectProviderBase[] activeProviders = GameObject.FindObjectsByType<IndirectProviderBase>(FindObjectsSortMode.None);

			foreach (IndirectProviderBase pro in activeProviders)
			{
				IndirectProviderBase[] components = pro.GetComponents<IndirectProviderBase>();
				if (components != null) {
					foreach (IndirectProviderBase ipb in components) {
						if (ipb == null) {
							continue;
						}
						
						if (!providers.Contains(ipb)) {
							providers.Add(ipb);	
						}
										
						RefreshProvider(ipb, forceProviderEnabled, forceImmediate);
					}
				}
			}
		}

		/// <summary>
		/// Refreshes only the cached providers whose DrawType equals the given type.
		/// </summary>
		public void RefreshExistingProvidersByType(DrawType type, bool forceProviderEnabled = false, bool forceImmediate = false)
		{
			foreach (IndirectProviderBase p in providers)
			{
				if (p.DrawType == type) {
					RefreshProvider(p, forceProviderEnabled, forceImmediate);
				}
			}
		}
		
		void OnDisable()
		{
			// Only the singleton does this. It re-gathers terrains, which adds providers where
			// missing, and then switches every terrain provider off.
			if (_instance == this) {
				RefreshTerrains();

				foreach(Terrain t in terrains)
				{
					TerrainFoliageProvider pro = t.GetComponent<TerrainFoliageProvider>();
					if (pro != null) {
						if (pro.enabled) {
							pro.enabled = false;	
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Returns the override entry for the prefab, or null when there is none or the prefab is
		/// null.
		/// </summary>
		public OverrideOptions FindOverrideOption(DrawType type, GameObject prefab)
		{
			switch(type)
			{
				case DrawType.Tree:
				return treeDrawType.FindOverrideOptionForPrefab(prefab);
				
				case DrawType.Detail:
				return detailDrawType.FindOverrideOptionForPrefab(prefab);
				
				case DrawType.Object:
				return objectDrawType.FindOverrideOptionForPrefab(prefab);
			}
			
			return objectDrawType.FindOverrideOptionForPrefab(prefab);
		}
		public DrawOptions FindDrawOptions(DrawType type, GameObject prefab)
		{
			switch(type)
			{
				case DrawType.Tree:
				return treeDrawType.FindDrawOptionsForPrefab(prefab);
				
				case DrawType.Detail:
				return detailDrawType.FindDrawOptionsForPrefab(prefab);
				
				case DrawType.Object:
				return objectDrawType.FindDrawOptionsForPrefab(prefab);
			}
			
			return objectDrawType.FindDrawOptionsForPrefab(prefab);
		}
		
		public float FindMaxDrawDistance(DrawType type, Terrain t)
		{
			switch(type)
			{
				case DrawType.Tree:
				return treeDrawType.GetMaxDrawDistance(t);
				
				case DrawType.Detail:
				return detailDrawType.GetMaxDrawDistance(t);
				
				case DrawType.Object:
				return objectDrawType.GetMaxDrawDistance(t);
			}
			
			return objectDrawType.GetMaxDrawDistance(t);
		}

		public float FindCacheDistance(DrawType type)
		{
			switch(type)
			{
				case DrawType.Tree:
				return treeDrawType.cachingDistance;
				
				case DrawType.Detail:
				return detailDrawType.cachingDistance;
				
				case DrawType.Object:
				return objectDrawType.cachingDistance;
			}
			
			return objectDrawType.cachingDistance;
		}
		
		/// <summary>
		/// The out values are preset because the compiler requires them. Each branch overwrites all
		/// of them through the chosen settings object.
		/// </summary>
		public bool GetDrawData(DrawType type, GameObject prefab, out DrawOptions options, out float maxDistance, out Bounds bounds, Terrain terrain = null)
		{
			options = null; maxDistance = 0;
			
			switch(type)
			{
				case DrawType.Tree:
				return treeDrawType.GetDrawData(prefab, out options, out maxDistance, out bounds, terrain);
				
				case DrawType.Detail:
				return detailDrawType.GetDrawData(prefab, out options, out maxDistance, out bounds, terrain);
				
				case DrawType.Object:
				return objectDrawType.GetDrawData(prefab, out options, out maxDistance, out bounds, terrain);
			}
			
			return objectDrawType.GetDrawData(prefab, out options, out maxDistance, out bounds, terrain);
		}

		public List<Terrain> terrains = new List<Terrain>();
		public List<IndirectProviderBase> providers = new List<IndirectProviderBase>();
		public TreeDrawType treeDrawType = new TreeDrawType();
		public DetailDrawType detailDrawType = new DetailDrawType();
		public ObjectDrawType objectDrawType = new ObjectDrawType();
		
	}

	[System.Serializable]
	public abstract class IndirectDrawType<T,K,L> 
		where T : OverrideOptions
		where K : PrototypeSerializableBase<L>
		where L : class
	{
		public CachingMode cachingMode = CachingMode.Streaming;
		public float cachingDistance = 256;
		public DrawOptions drawOptions;
		public List<T> overrides = new List<T>();
		/// <summary>
		/// A unit cube at the origin, returned whenever no prototype bounds are available.
		/// </summary>
		protected static Bounds _DEFAULT_BOUNDS = new Bounds(Vector3.zero, Vector3.one);

		public virtual DrawType DrawType
		{
			get;
		}
		
		public virtual bool CanEditCache {
			get {
				return false;
			}
		}
		
		/// <summary>
		/// Selects which terrain distance DrawOptions consults. Trees override this with Tree;
		/// details and objects keep Detail.
		/// </summary>
		protected virtual DrawOptions.TerrainDistance TerrainDistance {
			get { return DrawOptions.TerrainDistance.Detail; }
		}

		/// <summary>
		/// Appends each override whose prefab the destination lacks and logs a skip for the rest.
		/// Appended entries are the same objects, so both managers share them.
		/// </summary>
		public virtual void CollateInto(IndirectDrawType<T,K,L> destination)
		{
			int overrideCount = overrides.Count;
			for (int i = 0; i < overrideCount; i++) {
				T orOp = overrides[i];

				if (!destination.HasOverridesForPrefab(orOp.Prefab)) {
					destination.overrides.Add(orOp);
				}
				else {
					Debug.Log("IndirectDrawManager Instance already has a DetailOverride for " + orOp.Prefab.name + " ... skipping Override Collate from new IndirectDrawManager.");
				}
			}
		}

		public virtual bool HasOverridesForPrefab(GameObject prefab)
		{
			if (prefab == null) {
				return false;
			}

			foreach(T o in overrides)
			{
				if (o.Prefab == prefab) {
					return true;
				}
			}

			return false;
		}
		
		/// <summary>
		/// The first override whose prefab matches decides the result: its own options when
		/// overrideDrawOptions is set, otherwise the defaults. With no match, or a null prefab or
		/// list, the defaults are returned.
		/// </summary>
		public virtual DrawOptions FindDrawOptionsForPrefab(GameObject prefab)
		{
			if (prefab == null || overrides == null) {
				return drawOptions;
			}
			
			foreach(T o in overrides)
			{
				if (o.Prefab == prefab) {
					if (o.overrideDrawOptions) {
						return o.drawOptions;
					}
					else {
						return drawOptions;
					}
				}
			}
			
			return drawOptions;
		}
		
		public T FindOverrideOptionForPrefab(GameObject go)
		{
			if (go == null) {
				return null;
			}
			
			foreach(T o in overrides)
			{
				if (o.Prefab == go) {
					return o;
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Takes the largest distance over the defaults and every override, whatever each
		/// override's overrideDrawOptions flag says. For example, if the defaults give 80 and two
		/// overrides give 60 and 120, the result is 120.
		/// </summary>
		public virtual float GetMaxDrawDistance(Terrain t)
		{
			float distance = drawOptions.GetMaxDrawDistance(null, t, this.TerrainDistance);
			
			float testDistance = 0;
			
			foreach(T o in overrides)
			{
				testDistance = drawOptions.GetMaxDrawDistance(o.drawOptions, t, this.TerrainDistance);
				distance = (testDistance > distance) ? testDistance : distance;
			}
			
			return distance;
		}
		
		public virtual Bounds GetBoundsFromOverride(OverrideOptions overrideSource)
		{
			return _DEFAULT_BOUNDS;
		}

		/// <summary>
		/// Returns false only for a null prefab. Otherwise it chooses options the same way as
		/// FindDrawOptionsForPrefab, takes bounds from the subclass, and computes distance from the
		/// chosen options.
		/// </summary>
		public virtual bool GetDrawData(GameObject go, out DrawOptions options, out float maxDistance, 
			out Bounds bounds, Terrain t = null)
		{
			bounds = _DEFAULT_BOUNDS;
			
			options = null;
			maxDistance = 0;
			
			if (go == null) {
				return false;
			}
			
			T overrideOption = FindOverrideOptionForPrefab(go);
	
			if (overrideOption != null && overrideOption.overrideDrawOptions) {
				options = overrideOption.drawOptions;
			}
			else {
				options = drawOptions;
			}
			
			bounds = GetBoundsFromOverride(overrideOption);
			
			maxDistance = options.GetMaxDrawDistance(options, t, this.TerrainDistance);
			
			return true;
		}
	}

	[System.Serializable]
	public class TreeDrawType : IndirectDrawType<TreeOverrideOptions, TreePrototypeSerializable, TreePrototype> {
		public override DrawType DrawType
		{
			get { return DraroTia.FoliageRendering.DrawType.Tree; }
		}
		
		protected override DrawOptions.TerrainDistance TerrainDistance
		{
			get { return DrawOptions.TerrainDistance.Tree; }
		}
		
		/// <summary>
		/// Trees are cached at load and clipped by world Y. Their distances are left at the
		/// DrawOptions defaults.
		/// </summary>
		public TreeDrawType()
		{
			cachingMode = CachingMode.AtLoad;
			cachingDistance = 256;
			drawOptions = new DrawOptions()
			{
				useWorldYClip = true
			};
			overrides = new List<TreeOverrideOptions>();
		}
		
		/// <summary>
		/// Uses the tree prototype's bounds when the override has a prototype; otherwise returns
		/// the unit-cube default.
		/// </summary>
		public override Bounds GetBoundsFromOverride(OverrideOptions overrideSource)
		{
			TreeOverrideOptions tOp = overrideSource as TreeOverrideOptions;

			if (tOp != null && tOp.prototype != null)
			{
				return tOp.prototype.Bounds;
			}
			
			return _DEFAULT_BOUNDS;
		}
	}

	[System.Serializable]
	public class DetailDrawType : IndirectDrawType<DetailOverrideOptions, DetailPrototypeSerializable, DetailPrototype> {
		public override DrawType DrawType
		{
			get { return DraroTia.FoliageRendering.DrawType.Detail; }
		}

		public override bool CanEditCache {
			get {
				return true;
			}
		}
		
		/// <summary>
		/// Details stream in and allow cache editing. The draw distance follows quality settings,
		/// while the shadow distance is manual at 80.
		/// </summary>
		public DetailDrawType()
		{
			cachingMode = CachingMode.Streaming;
			cachingDistance = 256;
			drawOptions = new DrawOptions()
			{
				distanceMode = DrawOptions.DistanceMode.UseQualitySettings,
				useWorldYClip = true,
				maxDrawDistance = 80,
				shadowDistance = 80,
				shadowDistanceMode = DrawOptions.DistanceMode.Manual
			};
			overrides = new List<DetailOverrideOptions>();
		}
		
		public override Bounds GetBoundsFromOverride(OverrideOptions overrideSource)
		{
			DetailOverrideOptions dOp = overrideSource as DetailOverrideOptions;

			if (dOp == null || dOp.prototype == null) {
				return _DEFAULT_BOUNDS;
			}
			
			return dOp.prototype.Bounds;
		}
	}
	
	[System.Serializable]
	public class ObjectDrawType : DetailDrawType {
		public override DrawType DrawType
		{
			get { return DraroTia.FoliageRendering.DrawType.Object; }
		}

	}

}
