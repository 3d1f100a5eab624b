uniform int isTransparent;
in vec2 fUV;
flat in float fIntensity;
out vec4 fragColor;
void main() {
    if (dot(fUV, fUV) > 1.0) discard;
    fragColor = vec4(0.2, 0.4, 0.9, 1.0);
}
