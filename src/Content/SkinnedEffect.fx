// The trees' effect: the bones bend the mesh, and snow settles on the faces that look up.

float4x4 World;
float4x4 Bones[8];
float4x4 View;
float4x4 Projection;
Texture SnowTexture;
float SnowLevel;

sampler SnowSampler = sampler_state { texture = <SnowTexture>; AddressU = wrap; AddressV = wrap; MinFilter = Linear; MagFilter = Linear; };

struct SkinnedVertex
{
    float4 Position : POSITION;
    float3 Normal : TEXCOORD0;
    float2 TextureCoords : TEXCOORD1;
};

SkinnedVertex SkinnedVS(float4 position : POSITION, float3 normal : NORMAL, float2 textureCoords : TEXCOORD0, float4 boneIndices : BLENDINDICES0, float4 boneWeights : BLENDWEIGHT0)
{
    float4x4 skin = 0;
    for (int i = 0; i < 4; i++)
        skin += Bones[boneIndices[i]] * boneWeights[i];
    SkinnedVertex output;
    float4 worldPosition = mul(mul(position, skin), World);
    output.Position = mul(mul(worldPosition, View), Projection);
    output.Normal = normalize(mul(mul(normal, (float3x3)skin), (float3x3)World));
    output.TextureCoords = textureCoords;
    return output;
}

float4 SkinnedPS(SkinnedVertex input) : COLOR0
{
    float4 bark = float4(0.3, 0.22, 0.15, 1);
    return lerp(bark, tex2D(SnowSampler, input.TextureCoords), saturate(SnowLevel / 2.5 * input.Normal.y));
}

technique SkinnedEffect
{
    pass Pass0
    {
        VertexShader = compile vs_2_0 SkinnedVS();
        PixelShader = compile ps_2_0 SkinnedPS();
    }
}
