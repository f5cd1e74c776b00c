// Blit shader: the sum of the two half albedo passes.
Shader "Hidden/FolidateRendererAlbedoGenHalfCombine"
{
    Properties
    {
        _Albedo0 ("Albedo 0", 2D) = "black" {}
        _Albedo1 ("Albedo 1", 2D) = "black" {}
    }
    SubShader
    {
        Pass
        {
            ZTest Always Cull Off ZWrite Off
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #include "UnityCG.cginc"
            sampler2D _Albedo0;
            sampler2D _Albedo1;
            fixed4 frag (v2f_img i) : SV_Target
            {
                return tex2D(_Albedo0, i.uv) + tex2D(_Albedo1, i.uv);
            }
            ENDCG
        }
    }
}
