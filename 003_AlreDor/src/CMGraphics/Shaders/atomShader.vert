// Default mode: the location was transformed to view space by atomTFShader.
layout(location = 0) in vec3 prefab;
layout(location = 1) in vec3 transformedLocation;
layout(location = 2) in vec4 color;
layout(location = 3) in ivec2 style;
layout(location = 4) in float depthFadingStyle;
layout(location = 5) in float depthFadingAlpha;
layout(location = 6) in float radius;
layout(location = 7) in float selected;
out vec3 vCentre;
out vec4 vColor;
out float vRadius;
out float vSelected;
out float vAlpha;
flat out int vFirst;

void main() {
    vCentre = transformedLocation;
    vColor = color;
    vRadius = radius;
    vSelected = selected;
    vAlpha = depthFadingAlpha;
    // each atom is drawn as 3 points of one instance; only the first makes the sphere
    vFirst = gl_VertexID == 0 ? 1 : 0;
    gl_Position = vec4(transformedLocation, 1.0);
}
