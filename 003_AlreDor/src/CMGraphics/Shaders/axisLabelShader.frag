uniform sampler2D labelTexture;
uniform vec4 textInnerColor;
in vec2 fUV;
flat in float fAlpha;
out vec4 fragColor;
void main() {
    vec4 s = texture(labelTexture, fUV);
    // drawn over the finished image without blending: the glyph is kept where it covers half the pixel
    if (s.a < 0.5) discard;
    fragColor = vec4(textInnerColor.rgb, fAlpha);
}
