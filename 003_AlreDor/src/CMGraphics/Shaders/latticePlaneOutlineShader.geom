// the plane's edge as a band of lineWidth pixels
layout(lines) in;
layout(triangle_strip, max_vertices = 4) out;
uniform mat4 projectionMatrix;
uniform vec2 screenSize;
uniform float lineWidth;
in vec3 vView[];
in vec3 vColor[];
in float vSelected[];
in float vAlpha[];
out vec3 fColor;
out float fAlpha;
flat out float fSelected;
void main() {
    vec4 a = projectionMatrix * vec4(vView[0], 1.0);
    vec4 b = projectionMatrix * vec4(vView[1], 1.0);
    vec2 d = (b.xy / b.w - a.xy / a.w) / (1.0 / screenSize);
    if (dot(d, d) == 0.0) d = vec2(1.0, 0.0);
    vec2 side = normalize(vec2(-d.y, d.x)) * max(lineWidth, 1.0) * (1.0 / screenSize);
    for (int i = 0; i < 4; i++) {
        int k = i < 2 ? 0 : 1;
        vec4 p = k == 0 ? a : b;
        fColor = vColor[k];
        fAlpha = vAlpha[k];
        fSelected = max(vSelected[0], vSelected[1]);
        gl_Position = p + vec4(side * (i % 2 == 0 ? -1.0 : 1.0) * p.w, 0.0, 0.0);
        EmitVertex();
    }
    EndPrimitive();
}
