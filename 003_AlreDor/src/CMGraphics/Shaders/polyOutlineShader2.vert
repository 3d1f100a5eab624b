layout(location = 0) in vec3 position;
layout(location = 1) in vec3 color;
layout(location = 2) in float selected;
layout(location = 3) in vec3 origin;
layout(location = 4) in vec3 normal;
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
out vec3 vView;
out vec3 vColor;
out float vSelected;
out float vAlpha;
void main() {
    vec4 o = orientationMatrix * vec4(position, 1.0);
    vView = o.xyz - structureCentre.xyz;
    vColor = color;
    vSelected = selected;
    vAlpha = depthAlpha(o.z);
    gl_Position = vec4(vView, 1.0);
}
