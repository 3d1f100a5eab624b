layout(location = 1) in vec3 location;
layout(location = 0) in vec3 prefab;
layout(location = 2) in vec3 color;
layout(location = 3) in float vectorLength;
layout(location = 5) in vec4 rotationColumn0;
layout(location = 6) in vec4 rotationColumn1;
layout(location = 7) in vec4 rotationColumn2;
layout(location = 8) in vec4 rotationColumn3;
layout(location = 11) in int selected;
uniform mat4 projectionMatrix;
uniform mat4 rotationMatrix;
uniform float vectorRadius;
uniform int vectorSection;
out vec3 fNormal;
out vec3 fColor;
out float fAlpha;
flat out float fSelected;
// the arrow along the vector's direction, centred on its location and vectorLength either side:
// shaft up to the head, head 6 radii long
vec3 arrowPoint(vec3 centre, out vec3 normal) {
    float r = vectorRadius;
    float shaft = max(2.0 * vectorLength - 6.0 * r, 0.0);
    float along = (prefab.y <= 1.0 ? (prefab.y + 1.0) * 0.5 * shaft : shaft + (prefab.y - 1.0) * r) - vectorLength;
    vec3 local = vec3(prefab.x * r, along, prefab.z * r);
    vec3 n = vectorSection == 1 ? vec3(prefab.x, 0.0, prefab.z) : vectorSection == 2 ? vec3(0.0, -1.0, 0.0) : vec3(prefab.x, 0.5, prefab.z);
    mat3 turn = mat3(rotationMatrix) * mat3(rotationColumn0.xyz, rotationColumn1.xyz, rotationColumn2.xyz);
    normal = normalize(turn * n);
    return centre + turn * local;
}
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
void main() {
    vec4 o = orientationMatrix * vec4(location, 1.0);
    vec3 p = arrowPoint(o.xyz - structureCentre.xyz, fNormal);
    fColor = color;
    fAlpha = depthAlpha(o.z);
    fSelected = float(selected);
    gl_Position = projectionMatrix * vec4(p, 1.0);
}
