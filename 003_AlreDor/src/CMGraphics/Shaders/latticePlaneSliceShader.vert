layout(location = 0) in vec3 position;
layout(location = 1) in vec4 color;
uniform mat4 projectionMatrix;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
uniform vec3 texCoordMin;
uniform vec3 texCoordScale;
out vec3 fTex;
out vec4 fColor;
void main() {
    // position in the crystal's plotted range, 0..1 on each axis
    fTex = (position - texCoordMin) * texCoordScale;
    fColor = color;
    gl_Position = projectionMatrix * vec4((orientationMatrix * vec4(position, 1.0)).xyz - structureCentre.xyz, 1.0);
}
