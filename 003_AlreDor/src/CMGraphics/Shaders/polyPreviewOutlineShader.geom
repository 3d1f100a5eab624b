// the three edges of each face as bands two pixels wide
layout(triangles) in;
layout(triangle_strip, max_vertices = 12) out;
uniform vec2 pixelSize;
in vec4 vColor[];
out vec4 gColor;
void main() {
    for (int e = 0; e < 3; e++) {
        vec4 a = gl_in[e].gl_Position;
        vec4 b = gl_in[(e + 1) % 3].gl_Position;
        vec2 d = (b.xy / b.w - a.xy / a.w) / pixelSize;
        if (dot(d, d) == 0.0) d = vec2(1.0, 0.0);
        vec2 side = normalize(vec2(-d.y, d.x)) * pixelSize;
        gColor = vColor[0]; gl_Position = a - vec4(side * a.w, 0.0, 0.0); EmitVertex();
        gColor = vColor[0]; gl_Position = a + vec4(side * a.w, 0.0, 0.0); EmitVertex();
        gColor = vColor[0]; gl_Position = b - vec4(side * b.w, 0.0, 0.0); EmitVertex();
        gColor = vColor[0]; gl_Position = b + vec4(side * b.w, 0.0, 0.0); EmitVertex();
        EndPrimitive();
    }
}
