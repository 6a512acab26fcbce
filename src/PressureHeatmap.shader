// The material of FluidManager's backgroundRenderer: each pixel of the background quad takes the
// pressure of the grid cell under it.
Shader "Custom/PressureHeatmap"
{
    SubShader
    {
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #pragma target 4.5
            #include "UnityCG.cginc"

            StructuredBuffer<float> _PressureBuffer;
            int _GridResX;
            int _GridResY;
            float4 _Bounds; // left of the hidden inlet, right, top, bottom

            struct v2f { float4 pos : SV_POSITION; float2 world : TEXCOORD0; };

            v2f vert(float4 vertex : POSITION)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(vertex);
                o.world = mul(unity_ObjectToWorld, vertex).xy;
                return o;
            }

            float4 frag(v2f i) : SV_Target
            {
                float2 cells = float2(_GridResX, _GridResY);
                int2 cell = clamp(int2((i.world - _Bounds.xw) / (_Bounds.yz - _Bounds.xw) * cells), 0, int2(cells) - 1);
                float p = _PressureBuffer[cell.y * _GridResX + cell.x];
                // Red above the ambient pressure, blue below, brighter the larger it is.
                float size = saturate(abs(p) * 20.0);
                return p > 0.0 ? float4(size, 0.0, 0.0, 1.0) : float4(0.0, 0.0, size, 1.0);
            }
            ENDCG
        }
    }
}
