layout(location = 0) in vec3 prefab;
layout(location = 1) in vec3 location;
layout(location = 2) in vec4 color;
layout(location = 3) in ivec2 style;
layout(location = 4) in float radius;
layout(location = 5) in float selected;
layout(location = 6) in vec3 axisOne;
layout(location = 7) in vec3 axisTwo;
layout(location = 8) in vec3 axisThree;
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
out float fAlpha;
uniform mat4 projectionMatrix;
void main() {
    vec4 o = orientationMatrix * vec4(location, 1.0);
    vec3 centre = o.xyz - structureCentre.xyz;
    // the axes are stored as fractional end points of the semi-axes
    mat3 A = mat3(orientationMatrix) * mat3(axisOne - location, axisTwo - location, axisThree - location);
    fAlpha = depthAlpha(o.z);
    gl_Position = projectionMatrix * vec4(centre + A * prefab * 1.01, 1.0);
}
