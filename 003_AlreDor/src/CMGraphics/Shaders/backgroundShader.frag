uniform mat4 backgroundMatrix;
uniform float backgroundCosAngle;
uniform float backgroundSinAngle;
uniform sampler2D backgroundImage;
uniform vec2 backgroundScaleFactor;
uniform vec2 backgroundImageOffset;
uniform vec4 backgroundColorOne;
uniform vec4 backgroundColorTwo;
uniform int backgroundFlags;
uniform vec2 screenSize;
in vec2 uv;
out vec4 fragColor;
void main() {
    vec2 s = vec2(uv.x, 1.0 - uv.y);
    // gradient position: screen position (-1..1) through the gradient's scale, rotation and tile offset
    vec2 g = (backgroundMatrix * vec4(s * 2.0 - 1.0, 0.0, 1.0)).xy;
    float t = 0.0;
    if ((backgroundFlags & 2) != 0) t = 0.5 + 0.5 * g.y;                      // band
    if ((backgroundFlags & 4) != 0) t = min(abs(g.x), abs(g.y));                // cross
    if ((backgroundFlags & 8) != 0) t = length(g);                            // radial
    if ((backgroundFlags & 16) != 0) t = max(abs(g.x), abs(g.y));             // square
    vec4 c = mix(backgroundColorOne, backgroundColorTwo, clamp(t, 0.0, 1.0));
    if (backgroundFlags >= 32) {
        vec2 p = s * backgroundScaleFactor + backgroundImageOffset;                                // fill, scale
        if ((backgroundFlags & 128) != 0) p = (s - 0.5) * backgroundScaleFactor + 0.5;             // centre
        if ((backgroundFlags & 256) != 0) p = fract(s * backgroundScaleFactor + backgroundImageOffset); // tile
        if (all(greaterThanEqual(p, vec2(0.0))) && all(lessThanEqual(p, vec2(1.0)))) {
            vec4 i = texture(backgroundImage, vec2(p.x, 1.0 - p.y));
            c = vec4(mix(c.rgb, i.rgb, i.a), max(c.a, i.a));
        }
    }
    fragColor = c;
}
