uniform vec4 gridColor;
out vec4 fragColor;
void main() {
    fragColor = gridColor;
}
