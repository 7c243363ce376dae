#version 120
// Full-screen quad behind everything else.
void main()
{
    gl_Position = vec4(gl_Vertex.xy, 0.999, 1.0);
}
