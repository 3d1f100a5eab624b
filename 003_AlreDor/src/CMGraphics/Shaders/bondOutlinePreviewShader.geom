layout(lines) in;
layout(triangle_strip, max_vertices = 4) out;
uniform vec2 screenSize;
uniform float lineWidth;
void main() {
    vec4 a = gl_in[0].gl_Position;
    vec4 b = gl_in[1].gl_Position;
    vec2 d = (b.xy / b.w - a.xy / a.w) * screenSize;
    if (dot(d, d) == 0.0) d = vec2(1.0, 0.0);
    vec2 side = normalize(vec2(-d.y, d.x)) * max(lineWidth, 1.0) / screenSize;
    gl_Position = a - vec4(side * a.w, 0.0, 0.0); EmitVertex();
    gl_Position = a + vec4(side * a.w, 0.0, 0.0); EmitVertex();
    gl_Position = b - vec4(side * b.w, 0.0, 0.0); EmitVertex();
    gl_Position = b + vec4(side * b.w, 0.0, 0.0); EmitVertex();
    EndPrimitive();
}
