// Stand-in for the GPU: the C# rendition of src/Resources/FRMDMeshPointFilter.compute, kernel
// CSMain, step for step. It reads the bound buffers as bytes, as the GPU would.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    internal static class FRMDMeshPointFilter
    {
        [StructLayout(LayoutKind.Sequential)]
        struct Filter { public int enabled; public Vector2 range; public Vector2 smoothness; public float weight; }

        [StructLayout(LayoutKind.Sequential)]
        struct Noise { public int noiseType; public int dimensions; public float frequency, amplitude, offset, balance, displayGamma; }

        [StructLayout(LayoutKind.Sequential)]
        struct Randomization
        {
            public Vector2 rotationRangeX, rotationRangeY, rotationRangeZ, scaleRangeX, scaleRangeY, scaleRangeZ;
            public int scaleLock, rotationLock;
            public float slopeAlignment, sink, scaleByWeight;
            public int flags;
        }

        static uint Pcg(uint v)
        {
            uint state = v * 747796405u + 2891336453u;
            uint word = ((state >> (int)((state >> 28) + 4u)) ^ state) * 277803737u;
            return (word >> 22) ^ word;
        }

        static float Next(ref uint state)
        {
            state = Pcg(state);
            return (state >> 8) * (1f / 16777216f);
        }

        static float Hash(int x, int y, int z) { return (Pcg((uint)x + Pcg((uint)y + Pcg((uint)z))) >> 8) * (1f / 16777216f); }

        static float Fade(float t) { return t * t * (3 - 2 * t); }

        static float ValueNoise(Vector3 q)
        {
            int x = (int)MathF.Floor(q.x), y = (int)MathF.Floor(q.y), z = (int)MathF.Floor(q.z);
            float fx = Fade(q.x - x), fy = Fade(q.y - y), fz = Fade(q.z - z);
            float Lerp(float a, float b, float t) { return a + (b - a) * t; }
            float x00 = Lerp(Hash(x, y, z), Hash(x + 1, y, z), fx), x10 = Lerp(Hash(x, y + 1, z), Hash(x + 1, y + 1, z), fx);
            float x01 = Lerp(Hash(x, y, z + 1), Hash(x + 1, y, z + 1), fx), x11 = Lerp(Hash(x, y + 1, z + 1), Hash(x + 1, y + 1, z + 1), fx);
            return Lerp(Lerp(x00, x10, fy), Lerp(x01, x11, fy), fz);
        }

        static float Worley(Vector3 q)
        {
            int x = (int)MathF.Floor(q.x), y = (int)MathF.Floor(q.y), z = (int)MathF.Floor(q.z);
            float best = 1;
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    for (int k = -1; k <= 1; k++)
                    {
                        var f = new Vector3(x + i + Hash(x + i, y + j, z + k), y + j + Hash(y + j, z + k, x + i), z + k + Hash(z + k, x + i, y + j));
                        best = MathF.Min(best, (f - q).magnitude);
                    }
            return best;
        }

        static float NoiseValue(Noise n, Vector3 p)
        {
            if (n.noiseType == 0) return 0;
            var q = p * n.frequency + new Vector3(n.offset, n.offset, n.offset);
            if (n.dimensions == 0) q.y = 0;
            float raw;
            if (n.noiseType == 1) raw = ValueNoise(q);
            else if (n.noiseType == 2)
            {
                raw = 0;
                float amp = 0.5f, norm = 0;
                for (int o = 0; o < 4; o++) { raw += ValueNoise(q) * amp; norm += amp; amp *= 0.5f; q = q * 2; }
                raw /= norm;
            }
            else raw = Worley(q);
            return (raw - 0.5f + n.balance) * n.amplitude;
        }

        static float Smoothstep(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3 - 2 * t);
        }

        static float FilterValue(Filter f, Noise n, float v, Vector3 p)
        {
            if (f.enabled == 0) return 1;
            float lo = f.smoothness.x > 0 ? Smoothstep(f.range.x - f.smoothness.x, f.range.x, v) : (v >= f.range.x ? 1 : 0);
            float hi = f.smoothness.y > 0 ? 1 - Smoothstep(f.range.y, f.range.y + f.smoothness.y, v) : (v <= f.range.y ? 1 : 0);
            float band = Mathf.Clamp01(lo * hi + NoiseValue(n, p));
            return 1 + (band - 1) * f.weight;
        }

        static Vector3 SafeNormalize(Vector3 v) { return v.magnitude > 1e-5f ? v / v.magnitude : Vector3.zero; }

        /// <summary>Runs CSMain for every thread of threadGroupsX groups of 256.</summary>
        internal static void Dispatch(ComputeShader cs, int threadGroupsX)
        {
            var k = new Kernel
            {
                maxCount = cs.Value<int>("maxCount"), seed = cs.Value<int>("seed"), intervalsLength = cs.Value<int>("intervalsLength"),
                weight = cs.Value<float>("weight"), painted = cs.IsKeywordEnabled("_PAINTED"),
                localToWorld = cs.Value<Matrix4x4>("localToWorld"), inverseTransposeLocalToWorld = cs.Value<Matrix4x4>("inverseTransposeLocalToWorld"),
                intervals = cs.Buffer("intervals"), triangles = cs.Buffer("triangles"), localVertices = cs.Buffer("localVertices"),
                localNormals = cs.Buffer("localNormals"), weights = cs.Buffer("weights"), results = cs.Buffer("results"),
                heightFilter = cs.Buffer("heightFilter").Read<Filter>(0), slopeFilter = cs.Buffer("slopeFilter").Read<Filter>(0),
                angleFilter = cs.Buffer("angleFilter").Read<Filter>(0), weightNoise = cs.Buffer("weightNoise").Read<Noise>(0),
                heightNoise = cs.Buffer("heightNoise").Read<Noise>(0), slopeNoise = cs.Buffer("slopeNoise").Read<Noise>(0),
                angleNoise = cs.Buffer("angleNoise").Read<Noise>(0), randomization = cs.Buffer("randomization").Read<Randomization>(0)
            };
            // Runs every thread one after another on the CPU in id order, so results are appended
            // in id order and are ready on return, whereas a GPU dispatch is queued and gives an
            // append buffer no fixed order.
            for (int id = 0; id < threadGroupsX * 256; id++) k.CSMain(id);
        }

        /// <summary>The kernel's bound buffers and values.</summary>
        class Kernel
        {
            public int maxCount, seed, intervalsLength;
            public float weight;
            public bool painted;
            public Matrix4x4 localToWorld, inverseTransposeLocalToWorld;
            public GraphicsBuffer intervals, triangles, localVertices, localNormals, weights, results;
            public Filter heightFilter, slopeFilter, angleFilter;
            public Noise weightNoise, heightNoise, slopeNoise, angleNoise;
            public Randomization randomization;

        public void CSMain(int id)
        {
            if (id >= maxCount) return;
            uint state = Pcg((uint)seed + Pcg((uint)id));

            float r = Next(ref state);
            int lo = 0, hi = intervalsLength - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (intervals.Read<float>(mid) < r) lo = mid + 1; else hi = mid;
            }

            float u = Next(ref state), v = Next(ref state);
            if (u + v > 1) { u = 1 - u; v = 1 - v; }
            int i0 = triangles.Read<int>(lo * 3), i1 = triangles.Read<int>(lo * 3 + 1), i2 = triangles.Read<int>(lo * 3 + 2);
            Vector3 a = localVertices.Read<Vector3>(i0), b = localVertices.Read<Vector3>(i1), c = localVertices.Read<Vector3>(i2);
            var point = a + (b - a) * u + (c - a) * v;
            var normal = SafeNormalize(localNormals.Read<Vector3>(i0) * (1 - u - v) + localNormals.Read<Vector3>(i1) * u + localNormals.Read<Vector3>(i2) * v);

            float w = weight;
            if (painted)
            {
                w *= weights.Read<float>(i0) * (1 - u - v) + weights.Read<float>(i1) * u + weights.Read<float>(i2) * v;
            }

            var wp = localToWorld.MultiplyPoint3x4(point);
            var wn = SafeNormalize(inverseTransposeLocalToWorld.MultiplyVector(normal));

            w = Mathf.Clamp01(w + NoiseValue(weightNoise, wp));
            w *= FilterValue(heightFilter, heightNoise, wp.y, wp);
            float slope = MathF.Acos(Mathf.Clamp(Vector3.Dot(wn, Vector3.up), -1, 1)) * Mathf.Rad2Deg;
            w *= FilterValue(slopeFilter, slopeNoise, slope, wp);
            float angle = MathF.Atan2(wn.x, wn.z) * Mathf.Rad2Deg;
            if (angle < 0) angle += 360;
            w *= FilterValue(angleFilter, angleNoise, angle, wp);

            // The same placement as Randomization.Get.
            var rnd = randomization;
            float rx = Next(ref state);
            Next(ref state); Next(ref state); Next(ref state);
            wp -= wn * rnd.sink;
            if ((rnd.flags & 16) != 0) w = -1;
            if ((rnd.flags & 8) == 0) w = w > rx ? 1 : -1;
            if (w <= 0) return;

            float sw = rnd.scaleByWeight + (1 - rnd.scaleByWeight) * Mathf.Clamp01(w);
            float r0 = Next(ref state), r1 = Next(ref state), r2 = Next(ref state);
            float rotX = rnd.rotationRangeX.x + (rnd.rotationRangeX.y - rnd.rotationRangeX.x) * r0;
            float rotY = rnd.rotationRangeY.x + (rnd.rotationRangeY.y - rnd.rotationRangeY.x) * r1;
            float rotZ = rnd.rotationRangeZ.x + (rnd.rotationRangeZ.y - rnd.rotationRangeZ.x) * r2;
            r0 = Next(ref state); r1 = Next(ref state); r2 = Next(ref state);
            float sx = (rnd.scaleRangeX.x + (rnd.scaleRangeX.y - rnd.scaleRangeX.x) * r0) * sw;
            float sy = (rnd.scaleRangeY.x + (rnd.scaleRangeY.y - rnd.scaleRangeY.x) * r1) * sw;
            float sz = (rnd.scaleRangeZ.x + (rnd.scaleRangeZ.y - rnd.scaleRangeZ.x) * r2) * sw;
            switch (rnd.rotationLock) // None, XY, XZ, YZ, XYZ
            {
                case 1: rotY = rotX; break;
                case 2: rotZ = rotX; break;
                case 3: rotZ = rotY; break;
                case 4: rotY = rotX; rotZ = rotX; break;
            }
            switch (rnd.scaleLock)
            {
                case 1: sy = sx; break;
                case 2: sz = sx; break;
                case 3: sz = sy; break;
                case 4: sy = sx; sz = sx; break;
            }
            var up = Vector3.up + (wn - Vector3.up) * rnd.slopeAlignment;
            var align = Quaternion.FromToRotation(Vector3.up, up);
            var cp0 = SafeNormalize(Vector3.Cross(Vector3.up, up));
            var cp1 = SafeNormalize(Vector3.Cross(up, cp0));
            var rot = Quaternion.AngleAxis(rotY, up) * Quaternion.AngleAxis(rotX, cp0) * Quaternion.AngleAxis(rotZ, cp1) * align;
            results.Append(Matrix4x4.TRS(wp, rot, new Vector3(sx, sy, sz)));
        }
        }
    }
}
