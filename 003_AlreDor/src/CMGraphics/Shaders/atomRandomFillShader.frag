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
float hash(vec2 p) { return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453); }
void main() {
    float d2 = dot(gUV, gUV);
    if (d2 > 1.0) discard;
    vec3 n = vec3(gUV, sqrt(1.0 - d2));
    vec4 clip = projectionMatrix * vec4(gCentre + gRadius * n, 1.0);
    gl_FragDepth = clip.z / clip.w * 0.5 + 0.5;
    if (isTransparent == 1 && gl_FragDepth <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    // distance in pixels from the outline
    float edge = (1.0 - sqrt(d2)) * gPixRadius;
    bool rim = edge < lineWidth;
    vec4 c = gColor;
    if (hash(floor(gl_FragCoord.xy)) > 0.5) c.rgb = vec3(1.0);
    if (rim) c.rgb = vec3(0.0);
    if (gSelected > 0.5) c.rgb = mix(c.rgb, vec3(1.0, 1.0, 0.0), 0.5);
    fragColor = vec4(c.rgb, c.a * gAlpha);
}
