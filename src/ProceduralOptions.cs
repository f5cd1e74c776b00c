/*
 * Holds the serialized placement settings that MeshTreeProvider matches to a prefab through Owner
 * and feeds to its point-sampling dispatch, with density multiplied by mesh area to size the
 * sample count.
 */
using System;
using UnityEngine;
namespace DraroTia.FoliageRendering
{
    [Serializable]
    public class ProceduralOptions
    {
		/// <summary>
		/// Compared by reference with each prefab in MeshTreeProvider to find these settings.
		/// </summary>
		public GameObject Owner;
		[SerializeField]
		public FilterSet FilterSet;
        [SerializeField]
		[Range(1, 999999)]
		public int seed = 1;
        /// <summary>
        /// After the provider's division by 50, low values on small meshes can yield zero samples.
        /// </summary>
        [Range(0.0001f, 10f)]
		public float density = 1;
		[SerializeField]
		[Range(0, 1)]
		public float weight = 1;

		/// <summary>
		/// Defaults: a full -180 to 180 rotation range on X, unit scale ranges, scale lock XYZ and
		/// rotation lock XZ.
		/// </summary>
		[SerializeField]
		public Randomization Randomization = new Randomization()
		{
			disabled = false,
			rotationRangeX = new Vector2(-180, 180),
			scaleRangeX = new Vector2(1, 1),
			scaleRangeY = new Vector2(1, 1),
			scaleRangeZ = new Vector2(1, 1),
			densityByWeight = true,
			scaleByWeight = 1,
			slopeAlignment = 1,
			scaleLock = Lock.XYZ,
			rotationLock = Lock.XZ
		};

		/// <summary>
		/// Sets the owner, repeats the field initializer's randomization defaults, and adds an
		/// empty FilterSet, which the initializer leaves unset.
		/// </summary>
		public ProceduralOptions(GameObject ow)
		{
			Owner = ow;
			Randomization = new Randomization()
			{
				disabled = false,
				rotationRangeX = new Vector2(-180, 180),
				scaleRangeX = new Vector2(1, 1),
				scaleRangeY = new Vector2(1, 1),
				scaleRangeZ = new Vector2(1, 1),
				densityByWeight = true,
				scaleByWeight = 1,
				slopeAlignment = 1,
				scaleLock = Lock.XYZ,
				rotationLock = Lock.XZ
			};
			FilterSet = new FilterSet();
		}

	}
}
