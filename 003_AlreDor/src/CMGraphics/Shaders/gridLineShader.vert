layout(location = 0) in vec2 position;
uniform mat4 projectionMatrix;
void main() {
    // the flat grid is given in clip coordinates; the perspective grid is drawn through the
    // (perspective) projection it sets
    gl_Position = projectionMatrix[2][3] != 0.0 ? projectionMatrix * vec4(position, 0.0, 1.0) : vec4(position, 0.0, 1.0);
}
