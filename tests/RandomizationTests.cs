/*
 * Tests Randomization.Get, which turns a surface point, its normal, a random state and a weight
 * into an instance matrix. A rejected point comes back as weight -1. Defaults come from a
 * ProceduralOptions made without a prefab.
 */
using DraroTia.FoliageRendering;
using UnityEngine;
using Xunit;

namespace FoliageRenderer.Tests
{
    public class RandomizationTests
    {
        static Randomization Placement()
        {
            return new ProceduralOptions(null).Randomization;
        }

        [Fact]
        public void GetPlacesAPointByWeightRangesLocksAndSlope()
        {
            var r = Placement();
            r.scaleRangeX = new Vector2(2, 3);
            r.rotationRangeX = Vector2.zero;
            // X rotation is fixed at zero, so only the Y turn varies.
            r.rotationRangeY = new Vector2(0, 360);
            r.sink = 0.5f;
            float w = 1;
            var normal = new Vector3(1, 1, 0).normalized;
            // A fixed seed keeps the random scale and turn repeatable.
            var m = r.Get(new Vector3(1, 2, 3), normal, new Unity.Mathematics.Random(7), ref w);
            Assert.Equal(1, w);
            Assert.Equal(new Vector3(1, 2, 3) - normal * 0.5f, m.GetPosition());
            float sx = ((Vector3)m.GetColumn(0)).magnitude;
            Assert.InRange(sx, 2, 3);
            // The other axes share column 0's length, so the scale is uniform.
            Assert.Equal(sx, ((Vector3)m.GetColumn(1)).magnitude, 4);
            Assert.Equal(sx, ((Vector3)m.GetColumn(2)).magnitude, 4);
            // By default the instance's up follows the 45-degree normal; with slopeAlignment 0 it
            // stays world up.
            Assert.True(Vector3.Angle(m.GetColumn(1), normal) < 0.1f);

            r.slopeAlignment = 0;
            m = r.Get(Vector3.zero, normal, new Unity.Mathematics.Random(7), ref w);
            Assert.True(Vector3.Angle(m.GetColumn(1), Vector3.up) < 0.1f);
        }

        [Fact]
        public void GetRejectsByWeightOrWhenDisabledAndScalesByWeight()
        {
            var r = Placement();
            float w = 0;
            // Weight 0 is rejected: the identity is returned and the weight set to -1.
            Assert.Equal(Matrix4x4.identity, r.Get(Vector3.one, Vector3.up, new Unity.Mathematics.Random(3), ref w));
            Assert.Equal(-1, w);

            w = 1;
            r.disabled = true;
            // Disabled rejects the point even at full weight.
            r.Get(Vector3.one, Vector3.up, new Unity.Mathematics.Random(3), ref w);
            Assert.Equal(-1, w);

            r.disabled = false;
            r.densityByWeight = false;
            r.scaleByWeight = 0;
            w = 0.5f;
            var m = r.Get(Vector3.one, Vector3.up, new Unity.Mathematics.Random(3), ref w);
            Assert.Equal(0.5f, w);
            // With density by weight off the 0.5 point is kept, and its weight shows up as a 0.5
            // scale on the Y axis.
            Assert.Equal(0.5f, ((Vector3)m.GetColumn(1)).magnitude, 4);
        }
    }
}
