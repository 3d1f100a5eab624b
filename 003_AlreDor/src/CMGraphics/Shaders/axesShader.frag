uniform vec4 color;
uniform vec4 axesMaterial;
uniform vec4 lightPositions[4];
uniform int lightEnabled[4];
uniform float ambientIntensity;
in vec3 fNormal;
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
    vec3 n = normalize(fNormal);
    if (n.z < 0.0) n = -n;
    fragColor = vec4(shade(color.rgb, n, axesMaterial), color.a);
}
