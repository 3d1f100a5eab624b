// the letter beyond the tip of its axis arrow, originOffset pixels from the axes' origin
layout(points) in;
layout(triangle_strip, max_vertices = 4) out;
uniform mat4 projectionMatrix;
uniform vec4 structureCentre;
uniform vec2 pixelSize;
uniform float screenScaleFactor;
uniform float originOffset;
uniform sampler2D labelTexture;
in vec3 vDirection[];
in vec4 vTex[];
out vec2 fUV;
flat out float fAlpha;
void main() {
    vec4 r = vTex[0];
    // the atlas is drawn at twice the font size
    vec2 halfSize = abs(vec2(r.z - r.x, r.w - r.y)) * vec2(textureSize(labelTexture, 0)) * 0.5 * screenScaleFactor * pixelSize;
    vec2 d = vDirection[0].xy;
    d = dot(d, d) > 0.0 ? normalize(d) : vec2(0.0);
    vec4 c = projectionMatrix * vec4(-structureCentre.xy, 0.0, 1.0);
    c.xy += d * originOffset * 2.0 * pixelSize * c.w;
    vec2 corners[4] = vec2[4](vec2(-1.0, -1.0), vec2(1.0, -1.0), vec2(-1.0, 1.0), vec2(1.0, 1.0));
    for (int i = 0; i < 4; i++) {
        fUV = vec2(corners[i].x < 0.0 ? r.x : r.z, corners[i].y < 0.0 ? r.w : r.y);
        fAlpha = 1.0;
        gl_Position = c + vec4(corners[i] * halfSize * c.w, 0.0, 0.0);
        EmitVertex();
    }
    EndPrimitive();
}
