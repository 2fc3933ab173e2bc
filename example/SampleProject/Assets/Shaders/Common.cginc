float4 Tint(float4 color)
{
    return color * 0.5;
}
