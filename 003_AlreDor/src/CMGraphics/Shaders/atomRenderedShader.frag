uniform mat4 projectionMatrix;
uniform vec4 lightPositions[4];
uniform int lightEnabled[4];
uniform float ambientIntensity;
uniform float lineWidth;
uniform int stripeWidth;
uniform int stripeSeparation;
uniform int isTransparent;
uniform sampler2D depthMinima;
uniform sampler2D backgroundTexture;
in vec2 gUV;
flat in vec4 gColor;
flat in vec3 gCentre;
flat in float gRadius;
flat in float gPixRadius;
flat in float gSelected;
flat in float gAlpha;
flat in vec4 gMaterial;
out vec4 fragColor;
// material: ambient, diffuse, specular, focus; lights are view-space directions with intensity in w
vec3 shade(vec3 color, vec3 n) {
    vec3 c = color * gMaterial.x * ambientIntensity;
    for (int i = 0; i < kLightCount; i++) {
        if (lightEnabled[i] != 1 || dot(lightPositions[i].xyz, lightPositions[i].xyz) == 0.0) continue;
        vec3 l = normalize(lightPositions[i].xyz);
        float s = pow(max(dot(reflect(-l, n), vec3(0.0, 0.0, 1.0)), 0.0), max(gMaterial.w, 1.0));
        c += (color * gMaterial.y * max(dot(n, l), 0.0) + vec3(gMaterial.z * s)) * lightPositions[i].w;
    }
    return c;
}
void main() {
    float d2 = dot(gUV, gUV);
    if (d2 > 1.0) discard;
    vec3 n = vec3(gUV, sqrt(1.0 - d2));
    vec4 clip = projectionMatrix * vec4(gCentre + gRadius * n, 1.0);
    gl_FragDepth = clip.z / clip.w * 0.5 + 0.5;
    if (isTransparent == 1 && gl_FragDepth <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    vec4 c = gColor;
    c.rgb = shade(c.rgb, n);
    if (gSelected > 0.5) c.rgb = mix(c.rgb, vec3(1.0, 1.0, 0.0), 0.5);
    fragColor = vec4(c.rgb, c.a * gAlpha);
}
