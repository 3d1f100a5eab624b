// Compiled by CMGraphicsEngine but never drawn with: the least form that links.
layout(location = 0) in vec3 position;
out vec3 tfLocation;
out float tfLength;
out float tfAlpha;
flat out int tfStyle;
void main() {
    tfLocation = vec3(0);
    tfLength = float(0);
    tfAlpha = float(0);
    tfStyle = int(0);
    gl_Position = vec4(position, 1.0);
}
