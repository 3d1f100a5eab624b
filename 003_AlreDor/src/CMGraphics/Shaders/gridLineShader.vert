layout(location = 0) in vec2 position;
uniform mat4 projectionMatrix;
void main() {
    // the flat grid is given in screen coordinates; the perspective grid sets a projection
    bool projected = projectionMatrix[0][0] != 0.0 || projectionMatrix[1][1] != 0.0;
    gl_Position = projected ? projectionMatrix * vec4(position, 0.0, 1.0) : vec4(position, 0.0, 1.0);
}
