uniform int isTransparent;
in vec2 fUV;
flat in float fIntensity;
out vec4 fragColor;
void main() {
    if (dot(fUV, fUV) > 1.0) discard;
    fragColor = vec4(mix(vec3(0.0, 0.0, 1.0), vec3(1.0, 0.0, 0.0), clamp(fIntensity, 0.0, 1.0)), 1.0);
}
