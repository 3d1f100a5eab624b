layout(points) in;
layout(triangle_strip, max_vertices = 4) out;
uniform mat4 projectionMatrix;
uniform vec2 screenSize;
uniform float atomScale;
uniform float minimumRadius;
uniform vec4 atomMaterial;
in vec3 vCentre[];
in vec4 vColor[];
in float vRadius[];
in float vSelected[];
in float vAlpha[];
flat in int vFirst[];
in PieColors { vec4 colors[8]; } vPie[];
out vec2 gUV;
flat out vec4 gColor;
flat out vec3 gCentre;
flat out float gRadius;
flat out float gPixRadius;
flat out float gSelected;
flat out float gAlpha;
flat out vec4 gMaterial;
flat out vec4 gColors[8];
// a square around the sphere, moved to its front so the depth test keeps the near half
void sphereQuad(vec3 c, float r, vec4 color, float selected, float alpha) {
    vec2 corners[4] = vec2[4](vec2(-1.0, -1.0), vec2(1.0, -1.0), vec2(-1.0, 1.0), vec2(1.0, 1.0));
    for (int i = 0; i < 4; i++) {
        gUV = corners[i];
        gColor = color;
        gCentre = c;
        gRadius = r;
        gPixRadius = r * projectionMatrix[0][0] * screenSize.x * 0.5 / (projectionMatrix * vec4(c, 1.0)).w;
        gSelected = selected;
        gAlpha = alpha;
        gMaterial = atomMaterial;
        gColors = vPie[0].colors;
        gl_Position = projectionMatrix * vec4(c + vec3(corners[i] * r, r), 1.0);
        EmitVertex();
    }
    EndPrimitive();
}

void main() {
    if (vFirst[0] == 0) return;
    sphereQuad(vCentre[0], max(vRadius[0] * atomScale, minimumRadius), vColor[0], vSelected[0], vAlpha[0]);
}
