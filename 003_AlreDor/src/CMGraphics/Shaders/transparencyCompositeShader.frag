uniform sampler2D opaqueImage;
uniform sampler2D backgroundImage;
uniform int layers;
uniform int transparentBackground;
in vec2 uv;
out vec4 fragColor;
vec4 over(vec4 back, vec4 front) {
    float a = front.a + back.a * (1.0 - front.a);
    vec3 c = front.rgb * front.a + back.rgb * back.a * (1.0 - front.a);
    return vec4(a > 0.0 ? c / a : vec3(0.0), a);
}
uniform sampler2D samples[9];

void main() {
    ivec2 p = ivec2(gl_FragCoord.xy);
    vec4 c = transparentBackground == 1 ? vec4(0.0) : texelFetch(backgroundImage, p, 0);
    c = over(c, texelFetch(opaqueImage, p, 0));
    // peel layers run front (0) to back, so they are laid on from the back
    if (layers > 8) c = over(c, texelFetch(samples[8], p, 0));
    if (layers > 7) c = over(c, texelFetch(samples[7], p, 0));
    if (layers > 6) c = over(c, texelFetch(samples[6], p, 0));
    if (layers > 5) c = over(c, texelFetch(samples[5], p, 0));
    if (layers > 4) c = over(c, texelFetch(samples[4], p, 0));
    if (layers > 3) c = over(c, texelFetch(samples[3], p, 0));
    if (layers > 2) c = over(c, texelFetch(samples[2], p, 0));
    if (layers > 1) c = over(c, texelFetch(samples[1], p, 0));
    if (layers > 0) c = over(c, texelFetch(samples[0], p, 0));
    fragColor = c;
}
