layout(points) in;
layout(triangle_strip, max_vertices = 4) out;
uniform vec2 screenSize;
in float vIntensity[];
out vec2 fUV;
flat out float fIntensity;
void main() {
    // every point the same size; its colour shows the intensity
    float pixels = 3.0;
    vec4 c = gl_in[0].gl_Position;
    vec2 corners[4] = vec2[4](vec2(-1.0, -1.0), vec2(1.0, -1.0), vec2(-1.0, 1.0), vec2(1.0, 1.0));
    for (int i = 0; i < 4; i++) {
        fUV = corners[i];
        fIntensity = vIntensity[0];
        gl_Position = c + vec4(corners[i] * pixels / screenSize * c.w, 0.0, 0.0);
        EmitVertex();
    }
    EndPrimitive();
}
