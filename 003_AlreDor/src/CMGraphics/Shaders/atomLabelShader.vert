layout(location = 0) in vec3 prefab;
layout(location = 1) in vec3 labelPlace;
layout(location = 2) in vec3 transformedLocation;
layout(location = 3) in float radius;
layout(location = 4) in vec4 texCoords;
layout(location = 5) in int style;
layout(location = 6) in float depthFadingAlpha;
uniform float atomScale;
uniform float minimumRadius;
uniform vec2 labelPosition;
uniform int manualPosition;
out vec3 vView;
out vec4 vTex;
out vec2 vOffset;
out float vAlpha;
void main() {
    vec3 centre = transformedLocation;
    // models that send no atom scale (thermal ellipsoids) offset by the label's own radius
    float r = atomScale > 0.0 ? max(radius * atomScale, minimumRadius) : labelPlace.z;
    vec2 dir = manualPosition == 1 ? labelPosition : labelPlace.xy;
    vView = centre + vec3(dir * r, r);
    vTex = texCoords;
    vOffset = dir * 0.5;
    vAlpha = depthFadingAlpha;
    gl_Position = vec4(vView, 1.0);
}
