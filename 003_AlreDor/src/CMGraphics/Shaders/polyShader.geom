layout(triangles) in;
layout(triangle_strip, max_vertices = 3) out;
uniform mat4 projectionMatrix;
uniform int flatShaded;
in vec3 gsView[];
in vec3 gsNormal[];
in vec3 gsColor[];
in float gsSelected[];
in float gsAlpha[];
out vec3 fNormal;
out vec3 fColor;
out float fAlpha;
flat out float fSelected;
void main() {
    // flat shading, or a vertex without a normal, takes the face's own normal
    vec3 faceNormal = normalize(cross(gsView[1] - gsView[0], gsView[2] - gsView[0]));
    for (int i = 0; i < 3; i++) {
        fNormal = flatShaded == 1 || dot(gsNormal[i], gsNormal[i]) == 0.0 ? faceNormal : gsNormal[i];
        fColor = gsColor[i];
        fAlpha = gsAlpha[i];
        fSelected = max(max(gsSelected[0], gsSelected[1]), gsSelected[2]);
        gl_Position = projectionMatrix * vec4(gsView[i], 1.0);
        EmitVertex();
    }
    EndPrimitive();
}
