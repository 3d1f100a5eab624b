layout(location = 0) in vec3 prefab;
layout(location = 1) in vec3 transformedLocation;
layout(location = 2) in vec4 color;
layout(location = 3) in ivec2 style;
layout(location = 4) in float radius;
layout(location = 5) in float selected;
layout(location = 6) in vec3 axisOne;
layout(location = 7) in vec3 axisTwo;
layout(location = 8) in vec3 axisThree;
layout(location = 14) in float depthFadingAlpha;
out vec3 vPrefab;
out vec3 vCentre;
out mat3 vAxes;
out vec4 vColor;
out float vSelected;
out float vAlpha;
void main() {
    // centre and semi-axes are in view space already (atomTFShader)
    vPrefab = prefab;
    vCentre = transformedLocation;
    vAxes = mat3(axisOne, axisTwo, axisThree);
    vColor = color;
    vSelected = selected;
    vAlpha = depthFadingAlpha;
    gl_Position = vec4(transformedLocation, 1.0);
}
