layout(location = 0) in vec3 position;
layout(location = 1) in vec2 texCoord;
uniform mat4 projectionMatrix;
uniform mat4 modelviewMatrix;
out vec2 uv;
void main() {
    uv = texCoord;
    gl_Position = projectionMatrix * modelviewMatrix * vec4(position, 1.0);
}
