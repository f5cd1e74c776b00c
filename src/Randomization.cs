/*
 * Holds serializable foliage placement settings: noise parameters, range filters grouped in
 * FilterSet, and Randomization, which turns a surface point and normal into an instance matrix.
 * Each SizeOf returns the summed byte size of that struct's fields; for example, JobNoise has two
 * enums and five floats, giving 28. Randomization.Get first uses flags and a by-ref weight to
 * decide whether an instance survives. It then draws rotation and scale from the configured ranges
 * and returns a TRS matrix, or identity for a rejected instance.
 */
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;

namespace DraroTia.FoliageRendering
{
	[System.Serializable]
    public struct JobNoise
    {
        public enum NoiseType 
        {
            None = 0,
            Simple = 1,
            FBM = 2,
            Worley = 3
        }
        public enum Dimensions
        {
            Two = 0,
            Three = 1
        }

        public NoiseType noiseType;
        public Dimensions dimensions ;
        public float      frequency ;
        public float      amplitude ;
        public float      offset    ;
        [Range(-0.5f,0.5f)]
        public float      balance   ;
        public float      displayGamma;
        public static int SizeOf() { return sizeof(int) * 2 + sizeof(float) * 5; }
    }


    [System.Serializable]
    public struct Filter
    {
    	public int enabled;
    	public Vector2 range;
    	public Vector2 smoothness;
    	public float weight;
        public static int SizeOf() { return sizeof(int) + sizeof(float) * 5; }
    }


    [System.Serializable]
    public class FilterSet
    {
    	public Filter heightFilter = new Filter() { weight = 1, smoothness = new Vector2(5, 5) , range = new Vector2(-9999,9999)};
    	public Filter   slopeFilter = new Filter() { weight = 1, smoothness = new Vector2(5, 5) , range = new Vector2(0,180)};
    	public Filter   angleFilter = new Filter() { weight = 1, smoothness = new Vector2(5, 5) , range = new Vector2(0,45)};

    	/// <summary>
    	/// Only amplitude and frequency are set to 1, so noiseType stays None (0) and dimensions
    	/// stays Two (0).
    	/// </summary>
    	public JobNoise heightNoise = new JobNoise() 
    	{ 
    		amplitude = 1, 
    		frequency = 1,
    	};

    	public JobNoise slopeNoise = new JobNoise() 
    	{ 
    		amplitude = 1, 
    		frequency = 1,
    	};

    	public JobNoise angleNoise = new JobNoise()
    	{ 
    		amplitude = 1, 
    		frequency = 1,
    	};

    }

	[System.Serializable]
	public struct Randomization 
	{
	    public Vector2 rotationRangeX;
        public Vector2 rotationRangeY;
        public Vector2 rotationRangeZ;
        public Vector2 scaleRangeX;
        public Vector2 scaleRangeY;
        public Vector2 scaleRangeZ;
        public Lock scaleLock;
        public Lock rotationLock;
        [UnityEngine.Range(0,1)] 
        public float slopeAlignment; 
        public float sink;
        public float scaleByWeight;

        /// <summary>
        /// Bit value 16 set means disabled, and bit value 8 set turns density-by-weight off, so a
        /// zeroed struct is enabled with density-by-weight on.
        /// </summary>
        public int flags;

        public bool disabled { get { return (flags & 16) != 0; } set { if (value) flags |= 16;  else flags &= ~16; } }
        public bool densityByWeight { get { return (flags & 8) == 0; } set { if (!value) flags |= 8;  else flags &= ~8; } }


        public static int SizeOf() { return sizeof(float) * 2 * 6 + sizeof(int) * 2 + sizeof(float) * 3 + sizeof(int); }

        /// <summary>
        /// Takes the largest of all six range endpoints, so the result holds even when a range is
        /// entered max-first; for example, X (1,2), Y (3,0.5) and Z (1,1) give 3.
        /// </summary>
        public float GetMaxScale()
        {
            return math.max(
                math.max(math.max(scaleRangeX.y, scaleRangeY.y), scaleRangeZ.y),
                math.max(math.max(scaleRangeX.x, scaleRangeY.x), scaleRangeZ.x));
        }

        /// <summary>
        /// Because rand is a struct passed by value, the draws advance only this copy, so the same
        /// rand input always gives the same matrix. On return, w is -1 when disabled and 1 or -1
        /// when density-by-weight is on; a non-positive w yields identity.
        /// </summary>
        public Matrix4x4 Get(Vector3 point, Vector3 normal, Unity.Mathematics.Random rand, ref float w)
        {
            float4 rnd = rand.NextFloat4();
            // Sink moves the point along the raw surface normal, before slopeAlignment is blended
            // in.
            point -= normal * sink;
            if (disabled)
            {
            	w = -1;
            }
            if (densityByWeight)
            {
            	// The weight acts as a survival probability: w 0.3 survives only when rnd.x is
            	// below 0.3. A disabled instance stays at -1, since rnd.x is never negative.
            	w = w > rnd.x ? 1 : -1;
            }

            if (w > 0)
            {
	            float3 rotRnd = rand.NextFloat3();

	            // The scale factor runs from scaleByWeight at w 0 to 1 at w 1; for example,
	            // scaleByWeight 0.2 and w 0.5 give 0.6. After density-by-weight w is 1, so this
	            // only shrinks instances when that mode is off.
	            float sw = math.lerp(scaleByWeight, 1.0f, math.saturate(w));

	            float rotXAngle = math.lerp(rotationRangeX.x, rotationRangeX.y, rotRnd.x);
	            float rotYAngle = math.lerp(rotationRangeY.x, rotationRangeY.y, rotRnd.y);
	            float rotZAngle = math.lerp(rotationRangeZ.x, rotationRangeZ.y, rotRnd.z);
	            rotRnd = rand.NextFloat3();

	            float scaleX = math.lerp(scaleRangeX.x, scaleRangeX.y, rotRnd.x) * sw;
	            float scaleY = math.lerp(scaleRangeY.x, scaleRangeY.y, rotRnd.y) * sw;
	            float scaleZ = math.lerp(scaleRangeZ.x, scaleRangeZ.y, rotRnd.z) * sw;

	            // A locked axis copies the earlier axis's angle, and any other Lock value leaves
	            // all three independent.
	            switch(rotationLock)
	            {
	                case Lock.XY: rotYAngle = rotXAngle; break;
	                case Lock.XZ: rotZAngle = rotXAngle; break;
	                case Lock.YZ: rotZAngle = rotYAngle; break;
	                case Lock.XYZ: rotYAngle = rotXAngle; rotZAngle = rotXAngle; break;
	            }

	            switch(scaleLock)
	            {
	                case Lock.XY: scaleY = scaleX; break;
	                case Lock.XZ: scaleZ = scaleX; break;
	                case Lock.YZ: scaleZ = scaleY; break;
	                case Lock.XYZ: scaleY = scaleX; scaleZ = scaleX; break;
	            }


	            // slopeAlignment 0 stands the instance upright and 1 follows the surface normal;
	            // values in between blend the two without normalizing.
	            normal = math.lerp((float3)Vector3.up, (float3)normal, slopeAlignment);
	            Quaternion align = Quaternion.FromToRotation(Vector3.up, normal);
                Vector3 cp0 = Vector3.Cross(Vector3.up,normal).normalized;
                Vector3 cp1 = Vector3.Cross(normal, cp0).normalized;
                Quaternion qX = Quaternion.AngleAxis(rotXAngle, cp0);
                Quaternion qY = Quaternion.AngleAxis(rotYAngle, normal);
                Quaternion qZ = Quaternion.AngleAxis(rotZAngle, cp1);
                // Quaternion products apply right to left: first align to the normal, then Z about
                // cp1, X about cp0, and finally Y about the normal.
                Quaternion rot = qY * qX * qZ * align;

	            return Matrix4x4.TRS(point, rot, new Vector3(scaleX, scaleY, scaleZ));
	        }
	        return Matrix4x4.identity;
        }
	}
}
