uniform vec4 unitCellColor;
uniform int lineStyle;
uniform float lineWidth;
uniform int isTransparent;
uniform sampler2D depthMinima;
in float fPixels;
in float fAcross;
in float fAlpha;
out vec4 fragColor;
void main() {
    if (isTransparent == 1 && gl_FragCoord.z <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    float w = max(lineWidth, 1.0);
    if (lineStyle == 2 && mod(fPixels, 6.0 * w) > 4.0 * w) discard;        // dashed
    if (lineStyle == 3 && mod(fPixels, 2.0 * w) > w) discard;              // dotted
    fragColor = vec4(unitCellColor.rgb, unitCellColor.a * fAlpha);
}
