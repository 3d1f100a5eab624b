layout(points) in;
layout(triangle_strip, max_vertices = 4) out;
uniform mat4 projectionMatrix;
uniform vec2 pixelSize;
uniform sampler2D labelTexture;
uniform float screenScaleFactor;
in vec3 vView[];
in vec4 vTex[];
in vec2 vOffset[];
in float vAlpha[];
out vec2 fUV;
flat out float fAlpha;
void main() {
    // the glyph rectangle (left, top, right, bottom) at its own pixel size; the atlas rows run
    // top-down and the C# stores the glyph's bottom edge as top, so top corners take r.w
    vec4 r = vTex[0];
    vec2 halfSize = abs(vec2(r.z - r.x, r.w - r.y)) * vec2(textureSize(labelTexture, 0)) * screenScaleFactor * pixelSize;
    vec4 c = projectionMatrix * vec4(vView[0], 1.0);
    c.xy += vOffset[0] * halfSize * 2.0 * c.w;
    vec2 corners[4] = vec2[4](vec2(-1.0, -1.0), vec2(1.0, -1.0), vec2(-1.0, 1.0), vec2(1.0, 1.0));
    for (int i = 0; i < 4; i++) {
        fUV = vec2(corners[i].x < 0.0 ? r.x : r.z, corners[i].y < 0.0 ? r.y : r.w);
        fAlpha = vAlpha[0];
        gl_Position = c + vec4(corners[i] * halfSize * c.w, 0.0, 0.0);
        EmitVertex();
    }
    EndPrimitive();
}
