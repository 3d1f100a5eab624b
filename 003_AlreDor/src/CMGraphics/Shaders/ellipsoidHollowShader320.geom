layout(triangles) in;
layout(triangle_strip, max_vertices = 3) out;
uniform mat4 projectionMatrix;
uniform int ellipsoidCutout;
in vec3 gsView[];
in vec3 gsNormal[];
in vec4 gsColor[];
in float gsSelected[];
in float gsAlpha[];
out vec3 fNormal;
out vec4 fColor;
out float fAlpha;
flat out float fSelected;
void main() {
    // the cut faces are flat: they take the triangle's own normal
    vec3 faceNormal = normalize(cross(gsView[1] - gsView[0], gsView[2] - gsView[0]));
    for (int i = 0; i < 3; i++) {
        fNormal = ellipsoidCutout == 1 ? faceNormal : gsNormal[i];
        fColor = gsColor[i];
        fAlpha = gsAlpha[i];
        fSelected = gsSelected[i];
        gl_Position = projectionMatrix * vec4(gsView[i], 1.0);
        EmitVertex();
    }
    EndPrimitive();
}
