layout(location = 0) in vec3 prefab;
uniform mat4 projectionMatrix;
uniform mat4 transformMatrix;
uniform float bondRadius;
uniform float bondLength;
void main() {
    // the two side lines of a bond cylinder, radius across and half-length along
    gl_Position = projectionMatrix * transformMatrix * vec4(prefab.x * bondRadius, prefab.y * bondLength, prefab.z, 1.0);
}
