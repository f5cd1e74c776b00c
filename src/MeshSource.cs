/*
 * Keeps three kinds of data for a mesh detail provider: native copies of mesh vertex, normal and
 * triangle arrays, lists of tree and detail prototypes that can be turned into Unity terrain
 * prototypes, and paint data stored per provider and per transform. At runtime, paint data lives
 * in a nested dictionary. OnBeforeSerialize flattens it into serializedTreeDensities, and
 * OnAfterDeserialize rebuilds the dictionary from that list. OnEnable subscribes
 * OnPreRefreshProvider to each listed provider's OnPreRefresh event, so extra texture settings are
 * written into the provider's property block before it refreshes. OnDisable disposes the mesh
 * cache and sets it to null, and OnEnable creates it again.
 */
using DraroTia.MicroSplat;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using static DraroTia.FoliageRendering.IndirectProviderBase;

namespace DraroTia.FoliageRendering
{
   /// <summary>
   /// Provider responsible for holding global information about all mesh sources for a given MeshDetailProvider.
   /// </summary>
   [AddComponentMenu("Foliage Renderer/Providers/Mesh Source")]
   [ExecuteInEditMode]
   [HelpURL("https://foliage-docs.example/category/assets/")]
   public class MeshSource : MonoBehaviour, ISerializationCallbackReceiver
   {
      /// <summary>
      /// Keyed by Mesh reference. Each value holds Persistent NativeArrays, which ClearMeshCache
      /// disposes.
      /// </summary>
      private Dictionary<Mesh, MeshCache> meshCache = new Dictionary<Mesh, MeshCache>();
      [SerializeField]
      private List<TreePrototypeSerializable> treePrototypes = new List<TreePrototypeSerializable>();
      [SerializeField]
      private List<DetailPrototypeSerializable> detailPrototypes = new List<DetailPrototypeSerializable>();
      [SerializeField]
      private List<PaintData> serializedTreeDensities;

      /// <summary>
      /// Runtime lookup from provider to transform to PaintData. It is filled by GetOrAddPaintData
      /// and rebuilt in OnAfterDeserialize.
      /// </summary>
      private Dictionary<IndirectProviderBase, Dictionary<Transform, PaintData>> paintedDensitiesPerProvider = new Dictionary<IndirectProviderBase, Dictionary<Transform, PaintData>>();
      private void OnEnable()
      {
         // OnDisable sets meshCache to null, so this recreates it when the component is enabled
         // again.
         if (meshCache == null)
         {
            meshCache = new Dictionary<Mesh, MeshCache>();
         }

         // Providers are only subscribed when there is at least one extra texture option. With
         // none, SetupMPBForMeshCache returns without touching the block anyway.
         if (_providersToTexture.Count > 0 && extraTextureOptions.Count > 0)
         {
            for (int i = 0, s = _providersToTexture.Count; i < s; i++)
            {
               _providersToTexture[i].OnPreRefresh += OnPreRefreshProvider;
            }
         }

         // deserialize lazily:
         foreach (var kpp in paintedDensitiesPerProvider)
         {
            foreach (var kp in kpp.Value)
            {
               kp.Value.Deserialize();
            }
         }

      }

      private void OnDisable()
      {
         // The native arrays are disposed before the dictionary is dropped, so their Persistent
         // allocations are not left behind.
         ClearMeshCache();
         //it's needed for the inspector otherwise.
         meshCache = null;

         // This does not check extraTextureOptions. Removing a handler that was never added does
         // nothing in C#, so the wider loop is harmless.
         if (_providersToTexture.Count > 0)
         {
            for (int i = 0, s = _providersToTexture.Count; i < s; i++)
            {
               _providersToTexture[i].OnPreRefresh -= OnPreRefreshProvider;
            }
         }

         foreach (var kpp in paintedDensitiesPerProvider)
         {
            foreach (var kp in kpp.Value)
            {
               kp.Value.BeforeSerialize();
            }
         }
      }
      public List<ExtraTextureOption> extraTextureOptions = new List<ExtraTextureOption>();

      [SerializeField]
      private List<IndirectProviderBase> _providersToTexture = new List<IndirectProviderBase>();
     
      /// <summary>
      /// Handler for each provider's OnPreRefresh event. It passes that provider's own
      /// PropertyBlock on for setup.
      /// </summary>
      protected virtual void OnPreRefreshProvider(IndirectProviderBase provider)
      {
         if (provider != null)
         {
            SetupMPBForMeshCache(provider.PropertyBlock);
         }
      }
      /// <summary>
      /// Changes the given block in place and returns it, or returns null if the block is null or
      /// there are no options. It sets _FR to 1. Then, for each option with a config, it sets that
      /// config's ActiveProperty to 1 and, if a texture is found, assigns it to PropertyC. Options
      /// with a null config are skipped.
      /// </summary>
      protected MaterialPropertyBlock SetupMPBForMeshCache(MaterialPropertyBlock mpb)
      {
         if (mpb == null)
         {
            return null;
         }
         if (extraTextureOptions.Count == 0)
         {
            return null;
         }

         mpb.SetInt("_FR", 1);

         foreach (var opt in extraTextureOptions)
         {
            if (opt.config == null)
            {
               continue;
            }
            mpb.SetFloat(opt.config.ActiveProperty, 1.0f);

            var found = opt.FindExtraTexture(this);
            if (found != null)
            {
               mpb.SetTexture(opt.config.PropertyC, found);
            }
         }

         return mpb;
      }

      /// <summary>
      /// Adds a serialized prototype for use with Mesh Detail Providers.
      /// </summary>
      /// <param name="proto"></param>
      /// <returns>Whether it was added</returns>
      public bool AddTreePrototype(TreePrototypeSerializable proto)
      {
         // Contains relies on the prototype type's equality, so a duplicate by that equality is
         // rejected and the method returns false.
         if (!treePrototypes.Contains(proto))
         {
            treePrototypes.Add(proto);
            return true;
         }
         return false;
      }

      /// <summary>
      /// Removes a serialized prototype for use with Mesh Detail Providers.
      /// </summary>
      /// <param name="proto"></param>
      /// <returns>Was it able to be removed.</returns>
      public bool RemoveTreePrototype(TreePrototypeSerializable proto)
      {
         // Returns false when the prototype is not in the list, leaving the list unchanged.
         if (treePrototypes.Contains(proto))
         {
            treePrototypes.Remove(proto);
            return true;
         }
         return false;
      }

      /// <summary>
      /// Adds a serialized prototype for use with Mesh Detail Providers.
      /// </summary>
      /// <param name="proto"></param>
      /// <returns>Whether it was added</returns>
      public bool AddDetailPrototype(DetailPrototypeSerializable proto)
      {
         if (!detailPrototypes.Contains(proto))
         {
            detailPrototypes.Add(proto);
            return true;
         }
         return false;
      }

      /// <summary>
      /// Removes a serialized prototype for use with Mesh Detail Providers.
      /// </summary>
      /// <param name="proto"></param>
      /// <returns>Was it able to be removed.</returns>
      public bool RemoveDetailPrototype(DetailPrototypeSerializable proto)
      {
         if (detailPrototypes.Contains(proto))
         {
            detailPrototypes.Remove(proto);
            return true;
         }
         return false;
      }

      /// <summary>
      /// Queries if it already has a prefab added and ignores any other properties set.
      /// </summary>
      /// <param name="prefab"></param>
      /// <returns></returns>
      public bool HasTreePrototypeForPrefab(GameObject prefab)
      {
         // Matches on the prefab alone through IsEqualToPrototype, so two prototypes with
         // different settings for the same prefab both match.
         foreach (var proto in treePrototypes)
         {
            if (proto.IsEqualToPrototype(prefab))
            {
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Queries if it already has a prefab added and ignores any other properties set.
      /// </summary>
      /// <param name="prefab"></param>
      /// <returns></returns>
      public bool HasDetailPrototypeForPrefab(GameObject prefab)
      {
         foreach (var proto in detailPrototypes)
         {
            if (proto.IsEqualToPrototype(prefab))
            {
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Used to get all the Tree Prototypes so they can be assigned to a Unity Terrain prototype parameter.
      /// </summary>
      /// <returns></returns>
      public TreePrototype[] GetTreePrototypes()
      {
         // Builds a fresh array on every call. Only prefab, navMeshLod and bendFactor are copied;
         // other TreePrototype fields keep their defaults.
         var retValue = new TreePrototype[treePrototypes.Count];
         for (int i = 0; i < treePrototypes.Count; ++i)
         {
            var proto = treePrototypes[i];
            var unityProto = new TreePrototype();
            unityProto.prefab = proto.prefab;
            unityProto.navMeshLod = proto.navMeshLod;
            unityProto.bendFactor = proto.bendFactor;

            retValue[i] = unityProto;
         }

         return retValue;
      }


      /// <summary>
      /// Used to get all the Detail Prototypes so they can be assigned to a Unity Terrain prototype parameter. 
      /// </summary>
      /// <returns></returns>
      public DetailPrototype[] GetDetailPrototypes()
      {
         // A new array is allocated on every call. MeshDetailProvider's DetailPrototypeArray
         // property calls this each time it is read.
         var retValue = new DetailPrototype[detailPrototypes.Count];
         for (int i = 0; i < detailPrototypes.Count; ++i)
         {
            var proto = detailPrototypes[i];
            var unityProto = new DetailPrototype();
            unityProto.prototype = proto.prefab;
            unityProto.alignToGround = proto.alignToGround;
            unityProto.positionJitter = proto.positionJitter;
            unityProto.density = proto.density;
            unityProto.useDensityScaling = proto.useDensityScaling;
            unityProto.minHeight = proto.minHeight;
            unityProto.maxHeight = proto.maxHeight;
            unityProto.minWidth = proto.minWidth;
            unityProto.maxWidth = proto.maxWidth;
            unityProto.noiseSeed = proto.noiseSeed;
            unityProto.noiseSpread = proto.noiseSpread;
            unityProto.holeEdgePadding = proto.holeEdgePadding;
            unityProto.useInstancing = proto.useInstancing;

            retValue[i] = unityProto;
         }

         return retValue;
      }
      /// <summary>
      /// After this the dictionary is empty, and the next FindOrCacheMesh for any mesh copies its
      /// data again.
      /// </summary>
      public void ClearMeshCache()
      {
         foreach (var kp in meshCache)
         {
            kp.Value.Dispose();
         }
         meshCache.Clear();
      }

      /// <summary>
      /// The first call for a mesh copies vertices, normals and triangles into Persistent
      /// NativeArrays. Later calls return that same cached instance until ClearMeshCache runs, so
      /// edits to the mesh made after caching are not seen. The mesh must be readable for these
      /// copies to succeed.
      /// </summary>
      internal MeshCache FindOrCacheMesh(Mesh mesh)
      {
         if (meshCache.TryGetValue(mesh, out MeshCache msh))
         {
            return msh;
         }
         var retValue = new MeshCache();
         retValue.vertices = new NativeArray<Vector3>(mesh.vertices, Allocator.Persistent);
         retValue.normals = new NativeArray<Vector3>(mesh.normals, Allocator.Persistent);
         retValue.triangles = new NativeArray<int>(mesh.triangles, Allocator.Persistent);

         meshCache.Add(mesh, retValue);

         return retValue;

      }

      /// <summary>
      /// A null provider returns null, which is the editor UI case. An existing entry for the
      /// provider and transform is returned unchanged, even if the mesh's vertex count has since
      /// changed. A new PaintData is sized to mesh.vertices.Length, and mesh is only read in that
      /// case.
      /// </summary>
      public PaintData GetOrAddPaintData(IndirectProviderBase prov, Transform t, Mesh mesh)
      {
         // if it's for editor UI
         if (prov == null)
         {
            return null;
         }
         // otherwise we have a provider 
         if (paintedDensitiesPerProvider.TryGetValue(prov, out var value))
         {
            // look for transform
            if (value.TryGetValue(t, out var found))
            {
               return found;
            }

            var res = new PaintData(mesh.vertices.Length, prov)
            {
               parentTransform = t
            };
            value.Add(t, res);
            return res;
         }
         // no paint data? just add and return
         var dictSlot = new Dictionary<Transform, PaintData>();
         paintedDensitiesPerProvider.Add(prov, dictSlot);

         var dataRes = new PaintData(mesh.vertices.Length, prov)
         {
            parentTransform = t
         };
         dictSlot.Add(t, dataRes);
         return dataRes;
      }

      /// <summary>
      /// Unlike GetOrAddPaintData, this never creates an entry; it returns null when nothing is
      /// stored. A found entry has Deserialize called on it before it is returned.
      /// </summary>
      public PaintData GetPaintData(IndirectProviderBase prov, Transform t)
      {
         PaintData ret = null;
         paintedDensitiesPerProvider.TryGetValue(prov, out var value);

         if (value != null)
         {
            if (value.TryGetValue(t, out ret))
            {
               ret.Deserialize();
            }
         }
         return ret;
      }

      
      public void OnBeforeSerialize()
      {
         SerializePaintInformation();
      }

      /// <summary>
      /// Replaces the list on every call. Each PaintData gets its parentTransform and
      /// parentProvider set from its dictionary keys, so OnAfterDeserialize can rebuild the map
      /// from the list alone.
      /// </summary>
      public void SerializePaintInformation()
      {
         // blit down
         serializedTreeDensities = new List<PaintData>();
         foreach (var kp in paintedDensitiesPerProvider)
         {
            foreach (var kt in kp.Value)
            {
               kt.Value.parentTransform = kt.Key;
               kt.Value.parentProvider = kp.Key;
               kt.Value.BeforeSerialize();
               serializedTreeDensities.Add(kt.Value);
            }
         }
      }

      /// <summary>
      /// A null or empty list returns early and leaves the current dictionary as it is.
      /// </summary>
      public void OnAfterDeserialize()
      {
         // rebuild the dictionary
         if (serializedTreeDensities == null || serializedTreeDensities.Count == 0)
         {
            return;
         }
         paintedDensitiesPerProvider = new Dictionary<IndirectProviderBase, Dictionary<Transform, PaintData>>();
         foreach (var paintData in serializedTreeDensities)
         {
            // Uses Unity's implicit bool conversion, so entries whose provider or transform
            // reference is missing or destroyed are dropped.
            if (!paintData.parentProvider || !paintData.parentTransform)
            {
               // harmless but pointless
               continue;
            }
            if (!paintedDensitiesPerProvider.TryGetValue(paintData.parentProvider, out var providerValue))
            {
               providerValue = new Dictionary<Transform, PaintData>();
               paintedDensitiesPerProvider.Add(paintData.parentProvider, providerValue);
            }
            // Assigning through the indexer means a later entry with the same provider and
            // transform overwrites an earlier one instead of throwing.
            providerValue[paintData.parentTransform] = paintData;
         }

      }
   }
}
