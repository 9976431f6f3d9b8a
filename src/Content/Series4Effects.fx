// Terrain and water effects.

float4x4 xWorld;
float4x4 xView;
float4x4 xProjection;
float4x4 xReflectionView;
bool xEnableLighting;
float3 xLightDirection;
float xAmbient;
float xSnowLevel;
Texture xSandTexture;
Texture xGrassTexture;
Texture xRockTexture;
Texture xSnowTexture;
Texture xReflectionMap;
Texture xRefractionMap;
Texture xWaterBumpMap;
float xWaveLength;
float xWaveHeight;
float3 xCamPos;
float xTime;
float xWindForce;

sampler SandSampler = sampler_state { texture = <xSandTexture>; AddressU = wrap; AddressV = wrap; MinFilter = Linear; MagFilter = Linear; };
sampler GrassSampler = sampler_state { texture = <xGrassTexture>; AddressU = wrap; AddressV = wrap; MinFilter = Linear; MagFilter = Linear; };
sampler RockSampler = sampler_state { texture = <xRockTexture>; AddressU = wrap; AddressV = wrap; MinFilter = Linear; MagFilter = Linear; };
sampler SnowSampler = sampler_state { texture = <xSnowTexture>; AddressU = wrap; AddressV = wrap; MinFilter = Linear; MagFilter = Linear; };
sampler ReflectionSampler = sampler_state { texture = <xReflectionMap>; AddressU = mirror; AddressV = mirror; MinFilter = Linear; MagFilter = Linear; };
sampler RefractionSampler = sampler_state { texture = <xRefractionMap>; AddressU = mirror; AddressV = mirror; MinFilter = Linear; MagFilter = Linear; };
sampler WaterBumpSampler = sampler_state { texture = <xWaterBumpMap>; AddressU = wrap; AddressV = wrap; MinFilter = Linear; MagFilter = Linear; };

struct TerrainVertex
{
    float4 Position : POSITION;
    float3 Normal : TEXCOORD0;
    float2 TextureCoords : TEXCOORD1;
    float4 TextureWeights : TEXCOORD2;
    float LightingFactor : TEXCOORD3;
};

TerrainVertex MultiTexturedVS(float4 position : POSITION, float3 normal : NORMAL, float4 textureCoords : TEXCOORD0, float4 textureWeights : TEXCOORD1)
{
    TerrainVertex output;
    output.Position = mul(mul(mul(position, xWorld), xView), xProjection);
    output.Normal = normalize(mul(normal, (float3x3)xWorld));
    output.TextureCoords = textureCoords.xy;
    output.TextureWeights = textureWeights;
    output.LightingFactor = 1;
    if (xEnableLighting)
        output.LightingFactor = saturate(dot(output.Normal, -normalize(xLightDirection)) + xAmbient);
    return output;
}

// The four textures blend by the vertex weights; snow covers the faces that look up as the
// level rises to 2.5.
float4 MultiTexturedPS(TerrainVertex input) : COLOR0
{
    float4 color = tex2D(SandSampler, input.TextureCoords) * input.TextureWeights.x;
    color += tex2D(GrassSampler, input.TextureCoords) * input.TextureWeights.y;
    color += tex2D(RockSampler, input.TextureCoords) * input.TextureWeights.z;
    color += tex2D(SnowSampler, input.TextureCoords) * input.TextureWeights.w;
    color = lerp(color, tex2D(SnowSampler, input.TextureCoords), saturate(xSnowLevel / 2.5 * input.Normal.y));
    color.rgb *= input.LightingFactor;
    return color;
}

struct WaterVertex
{
    float4 Position : POSITION;
    float4 ReflectionPosition : TEXCOORD0;
    float4 RefractionPosition : TEXCOORD1;
    float2 BumpCoords : TEXCOORD2;
    float3 WorldPosition : TEXCOORD3;
};

WaterVertex WaterVS(float4 position : POSITION, float2 textureCoords : TEXCOORD0)
{
    WaterVertex output;
    float4 worldPosition = mul(position, xWorld);
    output.Position = mul(mul(worldPosition, xView), xProjection);
    output.RefractionPosition = output.Position;
    output.ReflectionPosition = mul(mul(worldPosition, xReflectionView), xProjection);
    output.BumpCoords = textureCoords / xWaveLength + float2(xTime * xWindForce, 0);
    output.WorldPosition = worldPosition.xyz;
    return output;
}

// The bump map ripples both maps; looking down shows more refraction, looking across more
// reflection.
float4 WaterPS(WaterVertex input) : COLOR0
{
    float2 ripple = (tex2D(WaterBumpSampler, input.BumpCoords).rg - 0.5) * xWaveHeight * 0.1;
    float2 reflectionCoords = input.ReflectionPosition.xy / input.ReflectionPosition.w * float2(0.5, -0.5) + 0.5 + ripple;
    float2 refractionCoords = input.RefractionPosition.xy / input.RefractionPosition.w * float2(0.5, -0.5) + 0.5 + ripple;
    float fresnel = saturate(normalize(xCamPos - input.WorldPosition).y);
    return lerp(tex2D(ReflectionSampler, reflectionCoords), tex2D(RefractionSampler, refractionCoords), fresnel);
}

technique MultiTextured
{
    pass Pass0
    {
        VertexShader = compile vs_2_0 MultiTexturedVS();
        PixelShader = compile ps_2_0 MultiTexturedPS();
    }
}

technique Water
{
    pass Pass0
    {
        VertexShader = compile vs_2_0 WaterVS();
        PixelShader = compile ps_2_0 WaterPS();
    }
}
