// a row of small spheres between the two atoms, drawn by the atom sphere fragment stages
layout(points) in;
layout(triangle_strip, max_vertices = 40) out;
uniform mat4 projectionMatrix;
uniform vec2 screenSize;
uniform vec4 bondMaterial;
in vec3 vOne[];
in vec3 vTwo[];
in vec3 vColorOne[];
in vec3 vColorTwo[];
in float vRadius[];
in vec2 vAlpha[];
in float vSelected[];
out vec2 gUV;
flat out vec4 gColor;
flat out vec3 gCentre;
flat out float gRadius;
flat out float gPixRadius;
flat out float gSelected;
flat out float gAlpha;
flat out vec4 gMaterial;
void main() {
    float r = vRadius[0];
    int count = clamp(int(length(vTwo[0] - vOne[0]) / (3.0 * max(r, 1e-3))), 1, 10);
    vec2 corners[4] = vec2[4](vec2(-1.0, -1.0), vec2(1.0, -1.0), vec2(-1.0, 1.0), vec2(1.0, 1.0));
    for (int k = 0; k < count; k++) {
        float t = (float(k) + 0.5) / float(count);
        vec3 c = mix(vOne[0], vTwo[0], t);
        for (int i = 0; i < 4; i++) {
            gUV = corners[i];
            gColor = vec4(t < 0.5 ? vColorOne[0] : vColorTwo[0], 1.0);
            gCentre = c;
            gRadius = r;
            gPixRadius = r * projectionMatrix[0][0] * screenSize.x * 0.5 / (projectionMatrix * vec4(c, 1.0)).w;
            gSelected = vSelected[0];
            gAlpha = mix(vAlpha[0].x, vAlpha[0].y, t);
            gMaterial = bondMaterial;
            gl_Position = projectionMatrix * vec4(c + vec3(corners[i] * r, r), 1.0);
            EmitVertex();
        }
        EndPrimitive();
    }
}
