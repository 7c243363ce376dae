#version 120
attribute vec3 pos;
attribute vec2 txc;
attribute vec3 nrm;
uniform mat4 m0; // projection
uniform mat4 m1; // model view
varying vec2 uv;
varying vec3 normal;

void main()
{
    uv = txc;
    normal = mat3(m1) * nrm;
    gl_Position = m0 * m1 * vec4(pos, 1.0);
}
