// Snow physics: each texel of the 256x256 targets holds one flake. The sprite drawn is the random
// texture, or the texture being copied.

Texture positionMap;
Texture velocityMap;
float elapsedTime;

sampler SpriteSampler : register(s0);
sampler PositionSampler = sampler_state { texture = <positionMap>; MinFilter = Point; MagFilter = Point; MipFilter = None; };
sampler VelocitySampler = sampler_state { texture = <velocityMap>; MinFilter = Point; MagFilter = Point; MipFilter = None; };

// Flakes start anywhere over the 160 x 160 flying area, 25 to 75 high.
float4 ResetPositionsPS(float2 uv : TEXCOORD0) : COLOR0
{
    float4 random = tex2D(SpriteSampler, uv);
    return float4(random.x * 160, random.y * 50 + 50, random.z * 160, 1);
}

float4 ResetVelocitiesPS(float2 uv : TEXCOORD0) : COLOR0
{
    float4 random = tex2D(SpriteSampler, uv);
    return float4(random.x, random.y - 2, random.z, 0);
}

// The flakes drift a little at random and fall no faster than 3 units a second.
float4 UpdateVelocitiesPS(float2 uv : TEXCOORD0) : COLOR0
{
    float4 velocity = tex2D(VelocitySampler, uv);
    velocity.xz += tex2D(SpriteSampler, uv).xz * elapsedTime;
    velocity.y = max(velocity.y - 9.8 * elapsedTime, -3);
    return velocity;
}

// A flake that reaches the ground starts again at the top.
float4 UpdatePositionsPS(float2 uv : TEXCOORD0) : COLOR0
{
    float4 position = tex2D(PositionSampler, uv);
    position.xyz += tex2D(VelocitySampler, uv).xyz * elapsedTime;
    if (position.y < 0)
        position.y += 50;
    return position;
}

float4 CopyTexturePS(float2 uv : TEXCOORD0) : COLOR0
{
    return tex2D(SpriteSampler, uv);
}

technique ResetPositions { pass Pass0 { PixelShader = compile ps_3_0 ResetPositionsPS(); } }
technique ResetVelocities { pass Pass0 { PixelShader = compile ps_3_0 ResetVelocitiesPS(); } }
technique UpdateVelocities { pass Pass0 { PixelShader = compile ps_3_0 UpdateVelocitiesPS(); } }
technique UpdatePositions { pass Pass0 { PixelShader = compile ps_3_0 UpdatePositionsPS(); } }
technique CopyTexture { pass Pass0 { PixelShader = compile ps_3_0 CopyTexturePS(); } }
