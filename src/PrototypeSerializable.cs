/*
 * Serializable forms of the terrain tree and detail prototypes. Each keeps the engine prototype's
 * settings as fields, builds a new engine prototype from them on every GetPrototype call, matches
 * a prefab by reference, and reports the largest side of its Bounds.
 */
using System;
using UnityEngine;

namespace DraroTia.FoliageRendering
{
    [Serializable]
    public class TreePrototypeSerializable : PrototypeSerializableBase<TreePrototype>
    {
        public int navMeshLod;
        public float bendFactor;

        public override TreePrototype GetPrototype()
        {
            return new TreePrototype() { prefab = prefab, navMeshLod = navMeshLod, bendFactor = bendFactor };
        }

        public override bool IsEqualToPrototype(GameObject prefab)
        {
            // Uses Unity's == on objects, so a destroyed prefab compares equal to null.
            return this.prefab == prefab;
        }

        public override float MaxDimension
        {
            // Bounds of size (2, 5, 3) give 5.
            get { return Mathf.Max(Mathf.Max(Bounds.size.x, Bounds.size.y), Bounds.size.z); }
        }
    }

    [Serializable]
    public class DetailPrototypeSerializable : PrototypeSerializableBase<DetailPrototype>
    {
        public float alignToGround;
        public float positionJitter;
        public float density = 1;
        public bool useDensityScaling;
        /// <summary>
        /// The defaults give each instance a height and width scale range of 1 to 2.
        /// </summary>
        public float minHeight = 1;
        public float maxHeight = 2;
        public float minWidth = 1;
        public float maxWidth = 2;
        public int noiseSeed;
        public float noiseSpread = 0.1f;
        public float holeEdgePadding;
        public bool useInstancing = true;

        /// <summary>
        /// Render mode is always vertex lit, and every field above is copied across.
        /// </summary>
        public override DetailPrototype GetPrototype()
        {
            // A detail uses its prefab as the mesh.
            return new DetailPrototype()
            {
                prototype = prefab,
                usePrototypeMesh = true,
                renderMode = DetailRenderMode.VertexLit,
                alignToGround = alignToGround,
                positionJitter = positionJitter,
                density = density,
                useDensityScaling = useDensityScaling,
                minHeight = minHeight,
                maxHeight = maxHeight,
                minWidth = minWidth,
                maxWidth = maxWidth,
                noiseSeed = noiseSeed,
                noiseSpread = noiseSpread,
                holeEdgePadding = holeEdgePadding,
                useInstancing = useInstancing
            };
        }

        public override bool IsEqualToPrototype(GameObject prefab)
        {
            return this.prefab == prefab;
        }

        public override float MaxDimension
        {
            get { return Mathf.Max(Mathf.Max(Bounds.size.x, Bounds.size.y), Bounds.size.z); }
        }
    }
}
