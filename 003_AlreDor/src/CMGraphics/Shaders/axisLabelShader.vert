layout(location = 0) in vec3 axis;
layout(location = 1) in vec4 texCoords;
uniform mat4 orientationMatrix;
out vec3 vDirection;
out vec4 vTex;
void main() {
    // the atlas cells hold the letters in reverse (c, b, a), so cell i labels axis 2 - i
    vDirection = mat3(orientationMatrix) * axis.zyx;
    vTex = texCoords;
    gl_Position = vec4(vDirection, 1.0);
}
