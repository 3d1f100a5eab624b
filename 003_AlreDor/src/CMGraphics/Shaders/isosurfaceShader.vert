layout(location = 0) in vec3 position;
layout(location = 1) in vec3 normal;
layout(location = 2) in float value;
layout(location = 3) in int flag;
uniform mat4 projectionMatrix;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
uniform mat4 rotationMatrix;
out vec3 gsNormal;
out vec4 gsColor;
void main() {
    gsNormal = mat3(rotationMatrix) * normal;
    gsColor = vec4(0.6, 0.7, 0.9, 1.0);
    gl_Position = projectionMatrix * vec4((orientationMatrix * vec4(position, 1.0)).xyz - structureCentre.xyz, 1.0);
}
