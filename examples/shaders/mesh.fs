#version 120
uniform sampler2D iChannel0;
uniform float p0; // pulse
varying vec2 uv;
varying vec3 normal;

void main()
{
    float light = 0.35 + 0.65 * max(dot(normalize(normal), normalize(vec3(0.4, 0.7, 1.0))), 0.0);
    gl_FragColor = vec4(texture2D(iChannel0, uv).rgb * light * (0.8 + 0.4 * p0), 1.0);
}
