// FluidManager's fluidRenderMat: one point per particle, drawn with
// Graphics.DrawProceduralNow(MeshTopology.Points, particleCount).
Shader "Custom/FluidParticles"
{
    SubShader
    {
        Tags { "Queue" = "Transparent" }
        Blend SrcAlpha OneMinusSrcAlpha
        ZWrite Off
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #pragma target 4.5

            struct Particle { float2 position; float2 velocity; };
            StructuredBuffer<Particle> _Particles;
            float4 _ViewBounds; // left, right, top, bottom
            float4 _ParticleColor;
            float _ParticleSize;

            struct v2f { float4 pos : SV_POSITION; float size : PSIZE; };

            v2f vert(uint id : SV_VertexID)
            {
                float2 p = _Particles[id].position;
                // The view maps onto the screen, so particles in the hidden inlet fall outside it.
                float2 view = (p - _ViewBounds.xw) / (_ViewBounds.yz - _ViewBounds.xw);
                v2f o;
                o.pos = float4(view * 2.0 - 1.0, 0.5, 1.0);
                // The size is in metres; points are sized in pixels.
                o.size = _ParticleSize / (_ViewBounds.z - _ViewBounds.w) * _ScreenParams.y;
                return o;
            }

            float4 frag(v2f i) : SV_Target
            {
                return _ParticleColor;
            }
            ENDCG
        }
    }
}
