#version 120
uniform vec2 iResolution;
uniform float iGlobalTime;

void main()
{
    vec2 uv = gl_FragCoord.xy / iResolution;
    float wave = 0.5 + 0.5 * sin(10.0 * uv.x + 3.0 * iGlobalTime) * cos(7.0 * uv.y - 2.0 * iGlobalTime);
    gl_FragColor = vec4(0.1 + 0.3 * wave, 0.15 + 0.2 * uv.y, 0.35 + 0.3 * (1.0 - wave), 1.0);
}
