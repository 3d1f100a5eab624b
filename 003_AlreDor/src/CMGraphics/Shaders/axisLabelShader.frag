uniform sampler2D labelTexture;
uniform vec4 textInnerColor;
in vec2 fUV;
flat in float fAlpha;
out vec4 fragColor;
void main() {
    vec4 s = texture(labelTexture, fUV);
    if (s.a < 0.05) discard;
    fragColor = vec4(textInnerColor.rgb, s.a * fAlpha);
}
