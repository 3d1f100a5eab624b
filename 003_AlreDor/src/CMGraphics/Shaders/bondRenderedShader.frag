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
vec3 shade(vec3 color, vec3 n, vec4 material) {
    vec3 c = color * material.x * ambientIntensity;
    for (int i = 0; i < kLightCount; i++) {
        if (lightEnabled[i] != 1 || dot(lightPositions[i].xyz, lightPositions[i].xyz) == 0.0) continue;
        vec3 l = normalize(lightPositions[i].xyz);
        float s = pow(max(dot(reflect(-l, n), vec3(0.0, 0.0, 1.0)), 0.0), max(material.w, 1.0));
        c += (color * material.y * max(dot(n, l), 0.0) + vec3(material.z * s)) * lightPositions[i].w;
    }
    return c;
}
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
    c = shade(c, n.z < 0.0 ? -n : n, bondMaterial);
    if (fSelected > 0.5) c = mix(c, vec3(1.0, 1.0, 0.0), 0.5);
    fragColor = vec4(c, fAlpha);
}
