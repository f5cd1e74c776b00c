// Blit shader: the terrain's albedo as the sum of each layer's tiled albedo times its control weight (32 layers, 8 control maps).
Shader "Hidden/FoliageRendererAlbedoGen"
{
    Properties
    {
        _Albedo0 ("Albedo 0", 2D) = "black" {}
        _Albedo1 ("Albedo 1", 2D) = "black" {}
        _Albedo2 ("Albedo 2", 2D) = "black" {}
        _Albedo3 ("Albedo 3", 2D) = "black" {}
        _Albedo4 ("Albedo 4", 2D) = "black" {}
        _Albedo5 ("Albedo 5", 2D) = "black" {}
        _Albedo6 ("Albedo 6", 2D) = "black" {}
        _Albedo7 ("Albedo 7", 2D) = "black" {}
        _Albedo8 ("Albedo 8", 2D) = "black" {}
        _Albedo9 ("Albedo 9", 2D) = "black" {}
        _Albedo10 ("Albedo 10", 2D) = "black" {}
        _Albedo11 ("Albedo 11", 2D) = "black" {}
        _Albedo12 ("Albedo 12", 2D) = "black" {}
        _Albedo13 ("Albedo 13", 2D) = "black" {}
        _Albedo14 ("Albedo 14", 2D) = "black" {}
        _Albedo15 ("Albedo 15", 2D) = "black" {}
        _Albedo16 ("Albedo 16", 2D) = "black" {}
        _Albedo17 ("Albedo 17", 2D) = "black" {}
        _Albedo18 ("Albedo 18", 2D) = "black" {}
        _Albedo19 ("Albedo 19", 2D) = "black" {}
        _Albedo20 ("Albedo 20", 2D) = "black" {}
        _Albedo21 ("Albedo 21", 2D) = "black" {}
        _Albedo22 ("Albedo 22", 2D) = "black" {}
        _Albedo23 ("Albedo 23", 2D) = "black" {}
        _Albedo24 ("Albedo 24", 2D) = "black" {}
        _Albedo25 ("Albedo 25", 2D) = "black" {}
        _Albedo26 ("Albedo 26", 2D) = "black" {}
        _Albedo27 ("Albedo 27", 2D) = "black" {}
        _Albedo28 ("Albedo 28", 2D) = "black" {}
        _Albedo29 ("Albedo 29", 2D) = "black" {}
        _Albedo30 ("Albedo 30", 2D) = "black" {}
        _Albedo31 ("Albedo 31", 2D) = "black" {}
        _Control0 ("Control 0", 2D) = "black" {}
        _Control1 ("Control 1", 2D) = "black" {}
        _Control2 ("Control 2", 2D) = "black" {}
        _Control3 ("Control 3", 2D) = "black" {}
        _Control4 ("Control 4", 2D) = "black" {}
        _Control5 ("Control 5", 2D) = "black" {}
        _Control6 ("Control 6", 2D) = "black" {}
        _Control7 ("Control 7", 2D) = "black" {}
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
            sampler2D _Albedo0; float4 _Albedo0_ST;
            sampler2D _Albedo1; float4 _Albedo1_ST;
            sampler2D _Albedo2; float4 _Albedo2_ST;
            sampler2D _Albedo3; float4 _Albedo3_ST;
            sampler2D _Albedo4; float4 _Albedo4_ST;
            sampler2D _Albedo5; float4 _Albedo5_ST;
            sampler2D _Albedo6; float4 _Albedo6_ST;
            sampler2D _Albedo7; float4 _Albedo7_ST;
            sampler2D _Albedo8; float4 _Albedo8_ST;
            sampler2D _Albedo9; float4 _Albedo9_ST;
            sampler2D _Albedo10; float4 _Albedo10_ST;
            sampler2D _Albedo11; float4 _Albedo11_ST;
            sampler2D _Albedo12; float4 _Albedo12_ST;
            sampler2D _Albedo13; float4 _Albedo13_ST;
            sampler2D _Albedo14; float4 _Albedo14_ST;
            sampler2D _Albedo15; float4 _Albedo15_ST;
            sampler2D _Albedo16; float4 _Albedo16_ST;
            sampler2D _Albedo17; float4 _Albedo17_ST;
            sampler2D _Albedo18; float4 _Albedo18_ST;
            sampler2D _Albedo19; float4 _Albedo19_ST;
            sampler2D _Albedo20; float4 _Albedo20_ST;
            sampler2D _Albedo21; float4 _Albedo21_ST;
            sampler2D _Albedo22; float4 _Albedo22_ST;
            sampler2D _Albedo23; float4 _Albedo23_ST;
            sampler2D _Albedo24; float4 _Albedo24_ST;
            sampler2D _Albedo25; float4 _Albedo25_ST;
            sampler2D _Albedo26; float4 _Albedo26_ST;
            sampler2D _Albedo27; float4 _Albedo27_ST;
            sampler2D _Albedo28; float4 _Albedo28_ST;
            sampler2D _Albedo29; float4 _Albedo29_ST;
            sampler2D _Albedo30; float4 _Albedo30_ST;
            sampler2D _Albedo31; float4 _Albedo31_ST;
            sampler2D _Control0;
            sampler2D _Control1;
            sampler2D _Control2;
            sampler2D _Control3;
            sampler2D _Control4;
            sampler2D _Control5;
            sampler2D _Control6;
            sampler2D _Control7;
            fixed4 frag (v2f_img i) : SV_Target
            {
                fixed4 c = 0;
                fixed4 w0 = tex2D(_Control0, i.uv);
                c += tex2D(_Albedo0, i.uv * _Albedo0_ST.xy + _Albedo0_ST.zw) * w0.r;
                c += tex2D(_Albedo1, i.uv * _Albedo1_ST.xy + _Albedo1_ST.zw) * w0.g;
                c += tex2D(_Albedo2, i.uv * _Albedo2_ST.xy + _Albedo2_ST.zw) * w0.b;
                c += tex2D(_Albedo3, i.uv * _Albedo3_ST.xy + _Albedo3_ST.zw) * w0.a;
                fixed4 w1 = tex2D(_Control1, i.uv);
                c += tex2D(_Albedo4, i.uv * _Albedo4_ST.xy + _Albedo4_ST.zw) * w1.r;
                c += tex2D(_Albedo5, i.uv * _Albedo5_ST.xy + _Albedo5_ST.zw) * w1.g;
                c += tex2D(_Albedo6, i.uv * _Albedo6_ST.xy + _Albedo6_ST.zw) * w1.b;
                c += tex2D(_Albedo7, i.uv * _Albedo7_ST.xy + _Albedo7_ST.zw) * w1.a;
                fixed4 w2 = tex2D(_Control2, i.uv);
                c += tex2D(_Albedo8, i.uv * _Albedo8_ST.xy + _Albedo8_ST.zw) * w2.r;
                c += tex2D(_Albedo9, i.uv * _Albedo9_ST.xy + _Albedo9_ST.zw) * w2.g;
                c += tex2D(_Albedo10, i.uv * _Albedo10_ST.xy + _Albedo10_ST.zw) * w2.b;
                c += tex2D(_Albedo11, i.uv * _Albedo11_ST.xy + _Albedo11_ST.zw) * w2.a;
                fixed4 w3 = tex2D(_Control3, i.uv);
                c += tex2D(_Albedo12, i.uv * _Albedo12_ST.xy + _Albedo12_ST.zw) * w3.r;
                c += tex2D(_Albedo13, i.uv * _Albedo13_ST.xy + _Albedo13_ST.zw) * w3.g;
                c += tex2D(_Albedo14, i.uv * _Albedo14_ST.xy + _Albedo14_ST.zw) * w3.b;
                c += tex2D(_Albedo15, i.uv * _Albedo15_ST.xy + _Albedo15_ST.zw) * w3.a;
                fixed4 w4 = tex2D(_Control4, i.uv);
                c += tex2D(_Albedo16, i.uv * _Albedo16_ST.xy + _Albedo16_ST.zw) * w4.r;
                c += tex2D(_Albedo17, i.uv * _Albedo17_ST.xy + _Albedo17_ST.zw) * w4.g;
                c += tex2D(_Albedo18, i.uv * _Albedo18_ST.xy + _Albedo18_ST.zw) * w4.b;
                c += tex2D(_Albedo19, i.uv * _Albedo19_ST.xy + _Albedo19_ST.zw) * w4.a;
                fixed4 w5 = tex2D(_Control5, i.uv);
                c += tex2D(_Albedo20, i.uv * _Albedo20_ST.xy + _Albedo20_ST.zw) * w5.r;
                c += tex2D(_Albedo21, i.uv * _Albedo21_ST.xy + _Albedo21_ST.zw) * w5.g;
                c += tex2D(_Albedo22, i.uv * _Albedo22_ST.xy + _Albedo22_ST.zw) * w5.b;
                c += tex2D(_Albedo23, i.uv * _Albedo23_ST.xy + _Albedo23_ST.zw) * w5.a;
                fixed4 w6 = tex2D(_Control6, i.uv);
                c += tex2D(_Albedo24, i.uv * _Albedo24_ST.xy + _Albedo24_ST.zw) * w6.r;
                c += tex2D(_Albedo25, i.uv * _Albedo25_ST.xy + _Albedo25_ST.zw) * w6.g;
                c += tex2D(_Albedo26, i.uv * _Albedo26_ST.xy + _Albedo26_ST.zw) * w6.b;
                c += tex2D(_Albedo27, i.uv * _Albedo27_ST.xy + _Albedo27_ST.zw) * w6.a;
                fixed4 w7 = tex2D(_Control7, i.uv);
                c += tex2D(_Albedo28, i.uv * _Albedo28_ST.xy + _Albedo28_ST.zw) * w7.r;
                c += tex2D(_Albedo29, i.uv * _Albedo29_ST.xy + _Albedo29_ST.zw) * w7.g;
                c += tex2D(_Albedo30, i.uv * _Albedo30_ST.xy + _Albedo30_ST.zw) * w7.b;
                c += tex2D(_Albedo31, i.uv * _Albedo31_ST.xy + _Albedo31_ST.zw) * w7.a;
                return c;
            }
            ENDCG
        }
    }
}
