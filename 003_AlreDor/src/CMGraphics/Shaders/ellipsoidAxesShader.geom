// each principal axis as a band of lineWidth pixels
layout(lines) in;
layout(triangle_strip, max_vertices = 4) out;
uniform mat4 projectionMatrix;
uniform vec2 pixelSize;
uniform float lineWidth;
in vec3 vView[];
in float vAlpha[];
out float fAlpha;
void main() {
    vec4 a = projectionMatrix * vec4(vView[0], 1.0);
    vec4 b = projectionMatrix * vec4(vView[1], 1.0);
    vec2 d = (b.xy / b.w - a.xy / a.w) / pixelSize;
    if (dot(d, d) == 0.0) d = vec2(1.0, 0.0);
    vec2 side = normalize(vec2(-d.y, d.x)) * max(lineWidth, 1.0) * pixelSize;
    for (int i = 0; i < 4; i++) {
        vec4 p = i < 2 ? a : b;
        fAlpha = vAlpha[0];
        gl_Position = p + vec4(side * (i % 2 == 0 ? -1.0 : 1.0) * p.w, 0.0, 0.0);
        EmitVertex();
    }
    EndPrimitive();
}
