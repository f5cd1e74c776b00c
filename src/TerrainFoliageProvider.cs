using UnityEngine;

namespace DraroTia.FoliageRendering
{
    /// <summary>
    /// Terrain based foliage provider.
    /// </summary>
    [RequireComponent(typeof(Terrain))]
    [AddComponentMenu("Foliage Renderer/Providers/Terrain Foliage Provider")]
    [DefaultExecutionOrder(100)]
    public class TerrainFoliageProvider : TerrainFoliageProviderBase
    {
        /// <summary>
        /// Resolution of the generated albedo texture in pixels; None generates none.
        /// </summary>
        public enum AlbedoGenerationRes
        {
            None = 0,
            Res256 = 256,
            Res512 = 512,
            Res1024 = 1024,
            Res2048 = 2048
        }
    }
}
