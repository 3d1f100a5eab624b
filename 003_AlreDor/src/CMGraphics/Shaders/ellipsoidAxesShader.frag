uniform int isTransparent;
uniform sampler2D depthMinima;
in float fAlpha;
out vec4 fragColor;
void main() {
    if (isTransparent == 1 && gl_FragCoord.z <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    fragColor = vec4(0.0, 0.0, 0.0, fAlpha);
}
