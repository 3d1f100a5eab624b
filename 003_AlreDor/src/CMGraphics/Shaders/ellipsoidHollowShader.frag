uniform vec4 atomMaterial;
uniform vec4 lightPositions[4];
uniform int lightEnabled[4];
uniform float ambientIntensity;
uniform int isTransparent;
uniform sampler2D depthMinima;
uniform sampler2D backgroundTexture;
in vec3 fNormal;
in vec4 fColor;
in float fAlpha;
flat in float fSelected;
out vec4 fragColor;
void main() {
    if (isTransparent == 1 && gl_FragCoord.z <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    vec3 n = normalize(fNormal);
    if (n.z < 0.0) n = -n;
    // near the silhouette the surface turns away from the viewer: that is the outline
    bool rim = n.z < 0.25;
    vec3 c = fColor.rgb;
    c = rim ? c : texelFetch(backgroundTexture, ivec2(gl_FragCoord.xy), 0).rgb;
    if (fSelected > 0.5) c = mix(c, vec3(1.0, 1.0, 0.0), 0.5);
    fragColor = vec4(c, fColor.a * fAlpha);
}
