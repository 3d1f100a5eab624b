// a line of lineWidth pixels between the two atoms
layout(points) in;
layout(triangle_strip, max_vertices = 4) out;
uniform mat4 projectionMatrix;
uniform vec2 screenSize;
uniform float lineWidth;
in vec3 vOne[];
in vec3 vTwo[];
in vec3 vColorOne[];
in vec3 vColorTwo[];
in float vRadius[];
in vec2 vAlpha[];
in float vSelected[];
out float fT;
out float fPixels;
out float fAcross;
flat out vec3 fColorOne;
flat out vec3 fColorTwo;
flat out float fAlpha;
flat out float fSelected;
void main() {
    vec4 a = projectionMatrix * vec4(vOne[0], 1.0);
    vec4 b = projectionMatrix * vec4(vTwo[0], 1.0);
    vec2 d = (b.xy / b.w - a.xy / a.w) * screenSize * 0.5;
    if (dot(d, d) == 0.0) d = vec2(1.0, 0.0);
    vec2 side = normalize(vec2(-d.y, d.x)) * max(lineWidth, 1.0) / screenSize;
    for (int i = 0; i < 4; i++) {
        vec4 p = i < 2 ? a : b;
        float s = i % 2 == 0 ? -1.0 : 1.0;
        fT = i < 2 ? 0.0 : 1.0;
        fPixels = fT * length(d);
        fAcross = s;
        fColorOne = vColorOne[0];
        fColorTwo = vColorTwo[0];
        fAlpha = vAlpha[0].x;
        fSelected = vSelected[0];
        gl_Position = p + vec4(side * s * p.w, 0.0, 0.0);
        EmitVertex();
    }
    EndPrimitive();
}
