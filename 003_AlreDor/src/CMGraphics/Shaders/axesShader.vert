in vec3 vPosition;
uniform mat4 projectionMatrix;
uniform mat4 translationMatrix;
uniform mat4 rotationMatrix;
uniform mat4 scaleMatrix;
out vec3 gsView;
void main() {
    // the arrow mesh along +z, turned onto the axis, sized and moved to its place
    gsView = (translationMatrix * rotationMatrix * scaleMatrix * vec4(vPosition, 1.0)).xyz;
    gl_Position = vec4(gsView, 1.0);
}
