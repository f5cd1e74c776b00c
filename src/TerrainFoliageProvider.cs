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
    }
}
