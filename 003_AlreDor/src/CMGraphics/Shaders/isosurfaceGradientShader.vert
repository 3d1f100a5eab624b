layout(location = 0) in vec3 position;
layout(location = 1) in vec3 normal;
layout(location = 2) in float value;
layout(location = 3) in int flag;
uniform mat4 projectionMatrix;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
uniform mat4 rotationMatrix;
out vec3 fNormal;
out vec4 fColor;
void main() {
    fNormal = mat3(rotationMatrix) * normal;
    fColor = vec4(mix(vec3(0.0, 0.0, 1.0), vec3(1.0, 0.0, 0.0), clamp(value, 0.0, 1.0)), 1.0);
    gl_Position = projectionMatrix * vec4((orientationMatrix * vec4(position, 1.0)).xyz - structureCentre.xyz, 1.0);
}
