/*
 * Caches integer shader property IDs for the names the foliage compute and material code binds, so
 * callers pass ints to setters instead of converting strings on every call.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Unity.Mathematics;

namespace DraroTia.FoliageRendering 
{
    public static class ShaderPrototypeIDs
    {
        /// <summary>
        /// These fields are set once when the class is first used. Shader.PropertyToID returns the
        /// same ID for the same name for the whole session, so these ints match any other lookup of
        /// the same name.
        /// </summary>
        public static int _results = Shader.PropertyToID("results");
        public static int _heightFilter = Shader.PropertyToID("heightFilter");
        public static int _slopeFilter = Shader.PropertyToID("slopeFilter");
        public static int _angleFilter = Shader.PropertyToID("angleFilter");
        public static int _randomization = Shader.PropertyToID("randomization");
        public static int _weightNoise = Shader.PropertyToID("weightNoise");
        public static int _heightNoise = Shader.PropertyToID("heightNoise"); // JobNoise
        public static int _slopeNoise = Shader.PropertyToID("slopeNoise"); // JobNoise
        public static int _angleNoise = Shader.PropertyToID("angleNoise"); // JobNoise
        public static int _localToWorld = Shader.PropertyToID("localToWorld");
        public static int _inverseTransposeLocalToWorld = Shader.PropertyToID("inverseTransposeLocalToWorld");
        public static int _weight = Shader.PropertyToID("weight");
        public static int _seed = Shader.PropertyToID("seed");
        public static int _intervalsLength = Shader.PropertyToID("intervalsLength");
        public static int _localVertices = Shader.PropertyToID("localVertices");
        public static int _localNormals = Shader.PropertyToID("localNormals");
        public static int _triangles = Shader.PropertyToID("triangles");
        public static int _intervals = Shader.PropertyToID("intervals");
        public static int _weights = Shader.PropertyToID("weights");
        public static int _paintLength = Shader.PropertyToID("paintLength");
        public static int _paintId = Shader.PropertyToID("paintId");
        /// <summary>
        /// The names here must match the shader's property names exactly; a mismatch silently binds
        /// nothing.
        /// </summary>
        public static int _maxCount = Shader.PropertyToID("maxCount");  
    }
}
