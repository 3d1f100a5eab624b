layout(location = 0) in vec3 position;
layout(location = 1) in vec3 vNormal;
in vec3 color;
in float selected;
in vec3 atomOrigin;
uniform mat4 rotationMatrix;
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
out vec3 gsView;
out vec3 gsNormal;
out vec3 gsColor;
out float gsSelected;
out float gsAlpha;
void main() {
    vec4 o = orientationMatrix * vec4(position, 1.0);
    gsView = o.xyz - structureCentre.xyz;
    gsNormal = mat3(rotationMatrix) * vNormal;
    gsColor = color;
    gsSelected = selected;
    gsAlpha = depthAlpha(o.z);
    gl_Position = vec4(gsView, 1.0);
}
