layout(location = 0) in vec3 location;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
uniform int isDepthFading;
uniform vec2 depthProfile[6];
uniform float furthestZ;
uniform float maxDim;
// opacity at orthogonal depth z along the six (depth, opacity) knots of the fading profile
float depthAlpha(float z) {
    if (isDepthFading != 1) return 1.0;
    float d = clamp((z - furthestZ) / maxDim, 0.0, 1.0);
    for (int i = 1; i < 6; i++)
        if (d <= depthProfile[i].x)
            return mix(depthProfile[i - 1].y, depthProfile[i].y, clamp((d - depthProfile[i - 1].x) / max(depthProfile[i].x - depthProfile[i - 1].x, 1e-6), 0.0, 1.0));
    return depthProfile[5].y;
}
out float tfAlpha;
out vec3 tfLocation;
flat out int tfStyle;
void main() {
    vec4 o = orientationMatrix * vec4(location, 1.0);
    tfLocation = o.xyz - structureCentre.xyz;
    tfAlpha = depthAlpha(o.z);
    tfStyle = tfAlpha < 1.0 ? 1 : 0;
    gl_Position = vec4(tfLocation, 1.0);
}
