layout(location = 0) in vec3 prefab;
in vec3 vAtomOnePosition;
in vec3 vAtomTwoPosition;
in vec3 vBondColorOne;
in vec3 vBondColorTwo;
in vec3 vBondingPlane;
in float vBondRadius;
in vec2 vDepthFadingAlpha;
in ivec2 vBondStyle;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
out vec3 vPrefab;
out vec3 vOne;
out vec3 vTwo;
out vec3 vColorOne;
out vec3 vColorTwo;
out vec3 vPlane;
out float vRadius;
out vec2 vAlpha;
out float vSelected;
flat out int vStrands;
vec3 toView(vec3 frac) {
    return (orientationMatrix * vec4(frac, 1.0)).xyz - structureCentre.xyz;
}
// double and triple cylinders: 2 or 3 strands side by side
int strandCount(int style) {
    return style == 16 || style == 25 ? 3 : style == 15 || style == 24 ? 2 : 1;
}
void main() {
    vPrefab = prefab;
    vOne = toView(vAtomOnePosition);
    vTwo = toView(vAtomTwoPosition);
    vColorOne = vBondColorOne;
    vColorTwo = vBondColorTwo;
    vPlane = mat3(orientationMatrix) * vBondingPlane;
    vRadius = vBondRadius;
    vAlpha = vDepthFadingAlpha;
    vSelected = float(vBondStyle.y);
    vStrands = strandCount(vBondStyle.x);
    gl_Position = vec4(vOne, 1.0);
}
