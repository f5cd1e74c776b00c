/*
 * Serializable wrapper around a prefab that subclasses turn into a prototype of type T. Two
 * wrappers compare equal, and hash alike, when they reference the same prefab. The == operator
 * treats two nulls as equal and a single null as unequal. Bounds are built lazily from the
 * prefab's renderers and cached.
 */
using System;
using UnityEngine;

namespace DraroTia.FoliageRendering
{
    /// <summary>
    /// Specifies a base Object that can be dragged in the inspector as a source prefab from which to spawn GameObjects
    /// </summary>
    [Serializable]
    public abstract class PrototypeSerializableBase<T> where T : class
    {
        public GameObject prefab;
        
        public Texture prefabTexture;
        protected Bounds _bounds;

        public abstract T GetPrototype();

        public abstract bool IsEqualToPrototype(GameObject prefab);

        public override int GetHashCode()
        {
            // Hashing only the prefab keeps the hash consistent with Equals, which also compares
            // only the prefab.
            return HashCode.Combine(prefab);
        }

        public static bool operator ==(PrototypeSerializableBase<T> obj1, PrototypeSerializableBase<T> obj2)
        {
            if (ReferenceEquals(obj1, obj2))
                return true;

            if ((object) obj1 == null)
                return false;

            if ((object) obj2 == null)
                return false;

            // Reaching here means neither side is null and they are distinct references, so the
            // prefab comparison decides.
            return obj1.Equals(obj2);
        }

        public static bool operator !=(PrototypeSerializableBase<T> obj1, PrototypeSerializableBase<T> obj2)
        {
            return !(obj1 == obj2);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PrototypeSerializableBase<T>);
        }

        public virtual bool Equals(PrototypeSerializableBase<T> other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return prefab == other.prefab;
        }

        public virtual bool IsValid()
        {
            return prefab != null;
        }

        public virtual Bounds Bounds
        {
            get
            {
                // A zero size means the bounds are not yet computed; a prefab with no renderers
                // keeps size zero, so the search repeats on every call.
                if (_bounds.size == Vector3.zero)
                {
                    if (prefab == null)
                    {
                        _bounds.size = Vector3.zero;
                        return _bounds;
                    }
                    // With an LODGroup, renderers from every LOD level are merged; otherwise all
                    // renderers in the prefab hierarchy are used.
                    var lg = prefab.GetComponent<LODGroup>();
                    if (lg != null)
                    {
                        var lods = lg.GetLODs();
                        foreach (var l in lods)
                        {
                            if (l.renderers == null || l.renderers.Length == 0)
                                continue;
                            foreach (var rend in l.renderers)
                            {
                                if (rend != null)
                                {
                                    // The first renderer's world-space bounds start them, so
                                    // the result covers the renderers alone.
                                    if (_bounds.size == Vector3.zero)
                                        _bounds = rend.bounds;
                                    else
                                        _bounds.Encapsulate(rend.bounds);
                                }
                            }
                        }
                    }
                    else
                    {
                        var rs = prefab.GetComponentsInChildren<Renderer>();
                        foreach (var rend in rs)
                        {
                            if (rend != null)
                            {
                                if (_bounds.size == Vector3.zero)
                                    _bounds = rend.bounds;
                                else
                                    _bounds.Encapsulate(rend.bounds);
                            }
                        }
                    }
                }

                return _bounds;
            }
        }

        public abstract float MaxDimension { get; }
    }
}
