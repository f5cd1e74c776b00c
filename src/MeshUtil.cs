// we had some code duplication that didn't make sense, this takes care of it.
using UnityEngine;
namespace DraroTia.FoliageRendering
{
    /// <summary>
    /// Static helper for converting bounds to world space.
    /// </summary>
    public class MeshUtil
    {
        /// <summary>
        /// Returns a world-space axis-aligned box enclosing a local box. Each local axis, scaled by
        /// its half-extent and lossy scale, is expressed in world space, and the absolute
        /// components are summed per axis. A half-extent of 1 on an axis turned 45 degrees about Y
        /// gives about 0.71 on X and Z.
        /// </summary>
        public static Bounds TransformBounds(Bounds bounds, Transform transform)
        {
            Vector3 center = transform.TransformPoint(bounds.center);
            Vector3 right = transform.right * bounds.extents.x * transform.lossyScale.x;
            Vector3 up = transform.up * bounds.extents.y * transform.lossyScale.y;
            Vector3 forward = transform.forward * bounds.extents.z * transform.lossyScale.z;
            var extents = new Vector3(Mathf.Abs(right.x) + Mathf.Abs(up.x) + Mathf.Abs(forward.x), Mathf.Abs(right.y) + Mathf.Abs(up.y) + Mathf.Abs(forward.y), Mathf.Abs(right.z) + Mathf.Abs(up.z) + Mathf.Abs(forward.z));
            
            return new Bounds(center, extents * 2.0f);
        }

    }
}
