uniform int isTransparent;
in vec3 fNormal;
in vec4 fColor;
out vec4 fragColor;
void main() {
    vec3 n = dot(fNormal, fNormal) > 0.0 ? normalize(fNormal) : vec3(0.0, 0.0, 1.0);
    // no lights are handed to this pass: lit from the viewer
    vec3 c = fColor.rgb * (0.3 + 0.7 * abs(n.z));
    fragColor = vec4(c, isTransparent == 1 ? fColor.a : 1.0);
}
