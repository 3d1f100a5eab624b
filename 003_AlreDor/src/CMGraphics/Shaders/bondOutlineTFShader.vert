// Compiled by CMGraphicsEngine but never drawn with: the least form that links.
layout(location = 0) in vec3 position;
out vec3 tfLocation;
out float tfAlpha;
flat out int tfStyle;
out vec3 tfBondDir;
out float tfBondLength;
void main() {
    tfLocation = vec3(0);
    tfAlpha = float(0);
    tfStyle = int(0);
    tfBondDir = vec3(0);
    tfBondLength = float(0);
    gl_Position = vec4(position, 1.0);
}
