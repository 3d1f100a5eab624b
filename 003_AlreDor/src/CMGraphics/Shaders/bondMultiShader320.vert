layout(location = 0) in vec3 prefab;
layout(location = 1) in vec3 vAtomOnePosition;
layout(location = 2) in vec3 vAtomTwoPosition;
in vec3 vBondColorOne;
in vec3 vBondColorTwo;
in vec3 vBondingPlane;
in float vBondRadius;
in vec2 vDepthFadingAlpha;
in ivec2 vBondStyle;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
uniform mat4 projectionMatrix;
uniform int endCaps;
out vec3 fNormal;
out float fT;
out float fAcross;
out float fAlpha;
flat out vec3 fColorOne;
flat out vec3 fColorTwo;
flat out int fBands;
flat out int fStrands;
flat out float fSelected;
vec3 toView(vec3 frac) {
    return (orientationMatrix * vec4(frac, 1.0)).xyz - structureCentre.xyz;
}
// double and triple cylinders: 2 or 3 strands side by side
int strandCount(int style) {
    return style == 16 || style == 25 ? 3 : style == 15 || style == 24 ? 2 : 1;
}
// the direction across the bond in which strands lie: in the bonding plane if one is given,
// else across the screen
vec3 acrossAxis(vec3 a, vec3 planeNormal, int strands) {
    vec3 c = cross(a, strands > 1 && dot(planeNormal, planeNormal) > 0.0 ? planeNormal : vec3(0.0, 0.0, 1.0));
    if (dot(c, c) < 1e-6) c = cross(a, vec3(0.0, 1.0, 0.0));
    return normalize(c);
}
// unit cylinder (radius 1, y = +1 at atom one, y = -1 at atom two) placed between p1 and p2
vec3 cylinderPoint(vec3 unit, vec3 p1, vec3 p2, float r, vec3 planeNormal, int strands, bool cap, out vec3 normal) {
    vec3 a = normalize(p2 - p1);
    vec3 u = acrossAxis(a, planeNormal, strands);
    vec3 v = cross(a, u);
    normal = cap ? (unit.y > 0.0 ? -a : a) : normalize(unit.x * u + unit.z * v);
    return mix(p1, p2, (1.0 - unit.y) * 0.5) + (unit.x * float(strands) * u + unit.z * v) * r;
}
void main() {
    vec3 unit = prefab;
    int vStrands = strandCount(vBondStyle.x);
    vec3 p = cylinderPoint(unit, toView(vAtomOnePosition), toView(vAtomTwoPosition), vBondRadius,
                           mat3(orientationMatrix) * vBondingPlane, vStrands, endCaps == 1, fNormal);
    vec2 vAlpha = vDepthFadingAlpha;
    vec3 vColorOne = vBondColorOne;
    vec3 vColorTwo = vBondColorTwo;
    float vSelected = float(vBondStyle.y);
    fT = (1.0 - unit.y) * 0.5;
    fAcross = unit.x;
    fAlpha = mix(vAlpha.x, vAlpha.y, fT);
    fColorOne = vColorOne;
    fColorTwo = vColorTwo;
    fBands = 2;
    fStrands = vStrands;
    fSelected = vSelected;
    gl_Position = projectionMatrix * vec4(p, 1.0);
}
