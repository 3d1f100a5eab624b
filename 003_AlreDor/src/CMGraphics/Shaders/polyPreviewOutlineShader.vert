layout(location = 0) in vec3 position;
uniform mat4 projectionMatrix;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
void main() {
    gl_Position = projectionMatrix * vec4((orientationMatrix * vec4(position, 1.0)).xyz - structureCentre.xyz, 1.0);
}
