// Default mode: the location was transformed to view space by atomTFShader.
layout(location = 0) in vec3 prefab;
layout(location = 1) in vec3 transformedLocation;
layout(location = 2) in vec4 color;
layout(location = 3) in ivec2 style;
layout(location = 4) in float depthFadingStyle;
layout(location = 5) in float depthFadingAlpha;
layout(location = 6) in float radius;
layout(location = 7) in float selected;
layout(location = 8) in vec4 color0;
layout(location = 9) in vec4 color1;
layout(location = 10) in vec4 color2;
layout(location = 11) in vec4 color3;
layout(location = 12) in vec4 color4;
layout(location = 13) in vec4 color5;
layout(location = 14) in vec4 color6;
layout(location = 15) in vec4 color7;
out vec3 vCentre;
out vec4 vColor;
out float vRadius;
out float vSelected;
out float vAlpha;
flat out int vFirst;
out PieColors { vec4 colors[8]; } vPie;

void main() {
    vCentre = transformedLocation;
    vColor = color;
    vRadius = radius;
    vSelected = selected;
    vAlpha = depthFadingAlpha;
    // each atom is drawn as 3 points of one instance; only the first makes the sphere
    vFirst = gl_VertexID == 0 ? 1 : 0;
    vPie.colors = vec4[8](color0, color1, color2, color3, color4, color5, color6, color7);
    gl_Position = vec4(transformedLocation, 1.0);
}
