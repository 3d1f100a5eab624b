// Compiled by CMGraphicsEngine but never drawn with: the least form that links.
layout(location = 0) in vec3 position;
out float tfAlpha;
flat out int tfStyle;
out vec3 tfLocation;
void main() {
    tfAlpha = float(0);
    tfStyle = int(0);
    tfLocation = vec3(0);
    gl_Position = vec4(position, 1.0);
}
