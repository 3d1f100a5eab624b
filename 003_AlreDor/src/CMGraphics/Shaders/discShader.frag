// Compiled by CMGraphicsEngine but never drawn with: the least form that links.
out vec4 fragColor;
void main() {
    fragColor = vec4(0.0);
}
