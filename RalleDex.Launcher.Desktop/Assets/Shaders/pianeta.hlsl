// Pianeta: sfera che ruota (Angle, in giri) con le nuvole che scorrono (Wind, in giri),
// trasparente fuori dal disco. Compilato a runtime in ps_3_0, entry point main.
// Earth: mappa equirettangolare della terra.
// Weather: rosso = nuvole, verde = rosso della terra sfocato (terre emerse contro mare).
sampler2D Earth : register(s0);
sampler2D Weather : register(s1);
float Angle : register(c0);
float Wind : register(c1);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    // Il disco occupa 520 dei 590 pixel del controllo, come l'immagine fissa.
    float2 p = (uv * 2 - 1) * (590.0 / 520.0);
    float r2 = dot(p, p);
    if (r2 >= 1)
        return float4(0, 0, 0, 0);

    float z = sqrt(1 - r2);
    float lon = atan2(p.x, z) / 6.2831853 + Angle;
    float lat = asin(p.y) / 3.1415927 + 0.5;
    float2 ground = float2(frac(lon), lat);

    float3 color = tex2D(Earth, ground).rgb;
    float sea = 1 - tex2D(Weather, ground).g;
    float cloud = tex2D(Weather, float2(frac(lon + Wind), lat)).r;
    color = lerp(color, float3(1, 1, 1), cloud);

    // Luce da in alto a sinistra, con un riflesso sul mare.
    float3 normal = float3(p.x, -p.y, z);
    float3 light = normalize(float3(-0.5, 0.4, 0.8));
    float diffuse = saturate(dot(normal, light));
    float shine = pow(saturate(dot(reflect(-light, normal), float3(0, 0, 1))), 24) * sea * (1 - cloud);
    color = color * (0.25 + 0.75 * diffuse) + shine * 0.4;

    // Bordo sfumato di circa un pixel; colori premoltiplicati come vuole la WPF.
    float alpha = saturate((1 - sqrt(r2)) * 260);
    return float4(color * alpha, alpha);
}
