uniform sampler2D watermark;
uniform float opacity;
in vec2 uv;
out vec4 fragColor;
void main() {
    vec4 c = texture(watermark, uv);
    fragColor = vec4(c.rgb, c.a * opacity);
}
