// Compatibility mode: fractional location, transformed here.
layout(location = 0) in vec3 prefab;
layout(location = 1) in vec3 location;
layout(location = 2) in vec4 color;
layout(location = 3) in ivec2 style;
layout(location = 4) in float radius;
layout(location = 5) in float selected;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
uniform int isDepthFading;
uniform vec2 depthProfile[6];
uniform float furthestZ;
uniform float maxDim;
// opacity at orthogonal depth z along the six (depth, opacity) knots of the fading profile
float depthAlpha(float z) {
    if (isDepthFading != 1) return 1.0;
    float d = clamp((z - furthestZ) / maxDim, 0.0, 1.0);
    for (int i = 1; i < 6; i++)
        if (d <= depthProfile[i].x)
            return mix(depthProfile[i - 1].y, depthProfile[i].y, clamp((d - depthProfile[i - 1].x) / max(depthProfile[i].x - depthProfile[i - 1].x, 1e-6), 0.0, 1.0));
    return depthProfile[5].y;
}
out vec3 vCentre;
out vec4 vColor;
out float vRadius;
out float vSelected;
out float vAlpha;
flat out int vFirst;

void main() {
    vec4 o = orientationMatrix * vec4(location, 1.0);
    vCentre = o.xyz - structureCentre.xyz;
    vColor = color;
    vRadius = radius;
    vSelected = selected;
    vAlpha = depthAlpha(o.z);
    vFirst = gl_VertexID == 0 ? 1 : 0;
    gl_Position = vec4(vCentre, 1.0);
}
