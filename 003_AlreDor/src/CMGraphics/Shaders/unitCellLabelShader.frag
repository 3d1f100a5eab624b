uniform sampler2D labelTexture;
uniform vec4 textInnerColor;
uniform vec4 textOuterColor;
in vec2 fUV;
flat in float fAlpha;
out vec4 fragColor;
void main() {
    // the atlas holds a dark fill with a light outline; its alpha is the glyph's coverage
    vec4 s = texture(labelTexture, fUV);
    if (s.a < 0.5) discard;
    fragColor = vec4(mix(textInnerColor.rgb, textOuterColor.rgb, s.r), fAlpha);
}
