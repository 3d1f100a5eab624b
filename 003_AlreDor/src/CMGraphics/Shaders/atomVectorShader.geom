layout(triangles) in;
layout(triangle_strip, max_vertices = 3) out;
in vec3 fNormal[];
in vec3 fColor[];
in float fAlpha[];
flat in float fSelected[];
out vec3 gNormal;
out vec3 gColor;
out float gAlpha;
flat out float gSelected;
void main() {
    for (int i = 0; i < 3; i++) {
        gNormal = fNormal[i];
        gColor = fColor[i];
        gAlpha = fAlpha[i];
        gSelected = fSelected[i];
        gl_Position = gl_in[i].gl_Position;
        EmitVertex();
    }
    EndPrimitive();
}
