uniform sampler2D tex;
uniform ivec2 textureSize;
in vec2 uv;
out vec4 fragColor;
void main() {
    // each output pixel averages the 2x2 source texels under it
    ivec2 p = clamp(ivec2(floor(uv * vec2(textureSize))) - 1, ivec2(0), textureSize - 2);
    fragColor = 0.25 * (texelFetch(tex, p, 0) + texelFetch(tex, p + ivec2(1, 0), 0)
                      + texelFetch(tex, p + ivec2(0, 1), 0) + texelFetch(tex, p + ivec2(1, 1), 0));
}
