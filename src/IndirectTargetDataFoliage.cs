/*
 * Holds the shader property IDs, keywords and buffer sizes shared by the foliage indirect
 * renderer; each ID method calls Shader.PropertyToID on every call, and the compute and material
 * keywords use the same name.
 */
using UnityEngine;

namespace DraroTia.FoliageRendering
{
    public class IndirectTargetDataFoliage
    {
        public static int GetBufferSize()
        {
            return 4;
        }
        
        public static int GetEmitBufferSize()
        {
            return 32;
        }

        public static int GetPropertyID()
        {
            return Shader.PropertyToID("FRVisibleInstances");
        }
       
        public static string KEYWORD_COMPUTE => "_FOLIAGERENDERER";
        public static string KEYWORD_MAT => "_FOLIAGERENDERER";
        
        public static string KEYWORD_LOD => "FR_FADE_CROSSFADE";
        
        public static int GetAllBufferID()
        {
            return Shader.PropertyToID("FRAllMatrices");
        }
    }
}
