// each cell edge as a band of lineWidth pixels; edges of the front faces twice as wide when emphasized
layout(lines) in;
layout(triangle_strip, max_vertices = 4) out;
uniform mat4 projectionMatrix;
uniform vec2 pixelSize;
uniform float lineWidth;
uniform int emphasizeFront;
in vec3 vView[];
in float vFront[];
in float vAlpha[];
out float fPixels;
out float fAcross;
out float fAlpha;
void main() {
    vec4 a = projectionMatrix * vec4(vView[0], 1.0);
    vec4 b = projectionMatrix * vec4(vView[1], 1.0);
    vec2 d = (b.xy / b.w - a.xy / a.w) / pixelSize;
    if (dot(d, d) == 0.0) d = vec2(1.0, 0.0);
    float width = max(lineWidth, 1.0) * (emphasizeFront == 1 && max(vFront[0], vFront[1]) > 0.0 ? 2.0 : 1.0);
    vec2 side = normalize(vec2(-d.y, d.x)) * width * pixelSize;
    for (int i = 0; i < 4; i++) {
        vec4 p = i < 2 ? a : b;
        float s = i % 2 == 0 ? -1.0 : 1.0;
        fPixels = i < 2 ? 0.0 : length(d) * 0.5;
        fAcross = s;
        fAlpha = vAlpha[i < 2 ? 0 : 1];
        gl_Position = p + vec4(side * s * p.w, 0.0, 0.0);
        EmitVertex();
    }
    EndPrimitive();
}
