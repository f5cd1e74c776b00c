// we had some code duplication that didn't make sense, this takes care of it.
using UnityEngine;
namespace DraroTia.FoliageRendering
{
    public class MeshUtil
    {
        public static Bounds TransformBounds(Bounds bounds, Transform transform)
        {
            Vector3 center = transform.TransformPoint(bounds.center);
            Vector3 vector3_1 = transform.right * bounds.extents.x * transform.lossyScale.x;
            Vector3 vector3_2 = transform.up * bounds.extents.y * transform.lossyScale.y;
            Vector3 vector3_3 = transform.forward * bounds.extents.z * transform.lossyScale.z;
            var xtent = new Vector3(Mathf.Abs(vector3_1.x) + Mathf.Abs(vector3_2.x) + Mathf.Abs(vector3_3.x), Mathf.Abs(vector3_1.y) + Mathf.Abs(vector3_2.y) + Mathf.Abs(vector3_3.y), Mathf.Abs(vector3_1.z) + Mathf.Abs(vector3_2.z) + Mathf.Abs(vector3_3.z));
            
            return new Bounds(center, xtent * 2.0f);
        }

    }
}
