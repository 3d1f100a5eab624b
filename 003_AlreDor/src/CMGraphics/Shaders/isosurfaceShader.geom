layout(triangles) in;
layout(triangle_strip, max_vertices = 3) out;
in vec3 gsNormal[];
in vec4 gsColor[];
out vec3 fNormal;
out vec4 fColor;
void main() {
    for (int i = 0; i < 3; i++) {
        fNormal = gsNormal[i];
        fColor = gsColor[i];
        gl_Position = gl_in[i].gl_Position;
        EmitVertex();
    }
    EndPrimitive();
}
