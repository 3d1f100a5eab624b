// one point per bond; the geometry stage draws it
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
out vec3 vOne;
out vec3 vTwo;
out vec3 vColorOne;
out vec3 vColorTwo;
out float vRadius;
out vec2 vAlpha;
out float vSelected;
vec3 toView(vec3 frac) {
    return (orientationMatrix * vec4(frac, 1.0)).xyz - structureCentre.xyz;
}
void main() {
    vOne = toView(vAtomOnePosition);
    vTwo = toView(vAtomTwoPosition);
    vColorOne = vBondColorOne;
    vColorTwo = vBondColorTwo;
    vRadius = vBondRadius;
    vAlpha = vDepthFadingAlpha;
    vSelected = float(vBondStyle.y);
    gl_Position = vec4(vOne, 1.0);
}
