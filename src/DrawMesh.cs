/*
 * Bundles a mesh, its materials and the RenderParams used to draw it. The constructor starts from
 * the caller's RenderParams and sets the given world bounds. It then copies the shadow, probe,
 * motion vector, priority and layer settings from the source renderer, so the caller's layer is
 * replaced by the renderer's GameObject layer.
 */
using UnityEngine;

namespace DraroTia.FoliageRendering
{
    public class DrawMesh
    {
        public Mesh mesh;
        public Material[] materials;
        public RenderParams renderParams;

        DrawMesh()
        {
            
        }
        
        public DrawMesh(MeshFilter mf, Renderer r, Material[] mats, Bounds b, RenderParams rp)
        {
            mesh = mf.sharedMesh;
            materials = mats;

            // pull from the actual renderer settings
            renderParams = rp;
            renderParams.worldBounds = b;
            renderParams.shadowCastingMode = r.shadowCastingMode;
            renderParams.renderingLayerMask = r.renderingLayerMask;
            renderParams.rendererPriority = r.rendererPriority;
            renderParams.reflectionProbeUsage = r.reflectionProbeUsage;
            renderParams.receiveShadows = r.receiveShadows;
            renderParams.motionVectorMode = r.motionVectorGenerationMode;
            renderParams.lightProbeUsage = r.lightProbeUsage;
            renderParams.layer = r.gameObject.layer;

            // A property block with _FR set to 1 is created only when the caller supplied none.
            if (renderParams.matProps == null)
            {
                renderParams.matProps = new MaterialPropertyBlock();
                renderParams.matProps.SetInt("_FR", 1);
            }
        }
    }
}
