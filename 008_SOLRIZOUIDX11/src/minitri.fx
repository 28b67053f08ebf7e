// Shows the uploaded BGRA texture 1:1: the full-screen triangle's pixel position picks the texel.
Texture2D<float4> Tex : register(t0);

struct VS_IN
{
    float4 pos : POSITION;
    float4 col : COLOR;
};

struct PS_IN
{
    float4 pos : SV_POSITION;
    float4 col : COLOR;
};

PS_IN VS(VS_IN input)
{
    PS_IN output;
    output.pos = input.pos;
    output.col = input.col;
    return output;
}

float4 PS(PS_IN input) : SV_Target
{
    return Tex.Load(int3(input.pos.xy, 0));
}
