layout(location = 0) in vec3 position;
layout(location = 1) in float intensity;
uniform mat4 projectionMatrix;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
uniform mat4 rotationMatrix;
out float vIntensity;
void main() {
    vIntensity = intensity;
    gl_Position = projectionMatrix * vec4((orientationMatrix * vec4(position, 1.0)).xyz - structureCentre.xyz, 1.0);
}
