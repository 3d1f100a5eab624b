uniform sampler2D tex;
uniform int textureSize;
in vec2 uv;
out vec4 fragColor;
void main() {
    fragColor = texture(tex, uv);
}
