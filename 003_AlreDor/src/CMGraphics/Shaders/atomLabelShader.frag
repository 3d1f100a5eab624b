uniform sampler2D labelTexture;
uniform vec4 textColor;
uniform vec4 textOutlineColor;
uniform sampler2D depthMinima;
in vec2 fUV;
flat in float fAlpha;
out vec4 fragColor;
void main() {
    if (gl_FragCoord.z <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    // the atlas holds a dark fill with a light outline; its alpha is the glyph's coverage
    vec4 s = texture(labelTexture, fUV);
    if (s.a < 0.05) discard;
    fragColor = vec4(mix(textColor.rgb, textOutlineColor.rgb, s.r), s.a * fAlpha);
}
