layout(location = 0) in vec3 prefab;
layout(location = 1) in vec3 labelPlace;
layout(location = 2) in vec3 location;
layout(location = 3) in float radius;
layout(location = 4) in vec4 texCoords;
uniform float atomScale;
uniform float minimumRadius;
uniform vec2 labelPosition;
uniform int manualPosition;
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
out vec4 vTex;
out vec2 vOffset;
out float vAlpha;
void main() {
    vec4 o = orientationMatrix * vec4(location, 1.0);
    vec3 centre = o.xyz - structureCentre.xyz;
    // models that send no atom scale (thermal ellipsoids) offset by the label's own radius
    float r = atomScale > 0.0 ? max(radius * atomScale, minimumRadius) : labelPlace.z;
    vec2 dir = manualPosition == 1 ? labelPosition : labelPlace.xy;
    vView = centre + vec3(dir * r, r);
    vTex = texCoords;
    vOffset = dir * 0.5;
    vAlpha = depthAlpha(o.z);
    gl_Position = vec4(vView, 1.0);
}
