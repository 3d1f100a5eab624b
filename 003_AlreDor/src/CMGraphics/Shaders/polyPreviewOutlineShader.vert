layout(location = 0) in vec3 position;
in vec4 color;
uniform mat4 projectionMatrix;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
out vec4 vColor;
void main() {
    vColor = color;
    gl_Position = projectionMatrix * vec4((orientationMatrix * vec4(position, 1.0)).xyz - structureCentre.xyz, 1.0);
}
