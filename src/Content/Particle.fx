// Draws each snow flake as a point sprite at the position the physics passes keep for it.

float4x4 world;
float4x4 view;
float4x4 proj;
Texture textureMap;
Texture positionMap;

sampler TextureSampler = sampler_state { texture = <textureMap>; MinFilter = Linear; MagFilter = Linear; };
sampler PositionSampler = sampler_state { texture = <positionMap>; MinFilter = Point; MagFilter = Point; MipFilter = None; };

struct ParticleVertex
{
    float4 Position : POSITION;
    float4 Color : COLOR0;
    float Size : PSIZE;
};

// The vertex's X and Y address its flake's texel in the position map.
ParticleVertex ParticleVS(float4 texel : POSITION, float4 color : COLOR0)
{
    ParticleVertex output;
    float4 position = tex2Dlod(PositionSampler, float4(texel.xy, 0, 0));
    output.Position = mul(mul(mul(float4(position.xyz, 1), world), view), proj);
    output.Color = color;
    output.Size = 100 / output.Position.w;
    return output;
}

float4 ParticlePS(float4 color : COLOR0, float2 uv : TEXCOORD0) : COLOR0
{
    return tex2D(TextureSampler, uv) * color;
}

technique Particles
{
    pass Pass0
    {
        VertexShader = compile vs_3_0 ParticleVS();
        PixelShader = compile ps_3_0 ParticlePS();
    }
}
