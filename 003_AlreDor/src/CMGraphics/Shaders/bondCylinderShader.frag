uniform vec4 bondMaterial;
uniform vec4 lightPositions[4];
uniform int lightEnabled[4];
uniform float ambientIntensity;
uniform int isTransparent;
uniform sampler2D depthMinima;
in vec3 fNormal;
in float fT;
in float fAcross;
in float fAlpha;
flat in vec3 fColorOne;
flat in vec3 fColorTwo;
flat in int fBands;
flat in int fStrands;
flat in float fSelected;
out vec4 fragColor;
void main() {
    if (isTransparent == 1 && gl_FragCoord.z <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    vec3 n = normalize(fNormal);
    if (fStrands > 1) {
        // one strand per slice across the bond, with a gap between
        float s = fract((fAcross + 1.0) * 0.5 * float(fStrands)) * 2.0 - 1.0;
        if (abs(s) > 0.8) discard;
    }
    // bands alternate the two colours along the bond: 2 for plain (one half each), 4 dual, 8 multi
    vec3 c = int(floor(clamp(fT, 0.0, 0.999) * float(fBands))) % 2 == 0 ? fColorOne : fColorTwo;
    if (fSelected > 0.5) c = mix(c, vec3(1.0, 1.0, 0.0), 0.5);
    fragColor = vec4(c, fAlpha);
}
