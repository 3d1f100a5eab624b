uniform float lineWidth;
uniform int isTransparent;
uniform sampler2D depthMinima;
in float fT;
in float fPixels;
in float fAcross;
flat in vec3 fColorOne;
flat in vec3 fColorTwo;
flat in float fAlpha;
flat in float fSelected;
out vec4 fragColor;
void main() {
    if (isTransparent == 1 && gl_FragCoord.z <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    vec3 c = fT < 0.5 ? fColorOne : fColorTwo;
    if (fSelected > 0.5) c = mix(c, vec3(1.0, 1.0, 0.0), 0.5);
    fragColor = vec4(c, fAlpha);
}
