uniform int isTransparent;
uniform int edgeHiliteStyle;
uniform sampler2D depthMinima;
in vec4 gColor;
out vec4 fragColor;
void main() {
    if (isTransparent == 1 && gl_FragCoord.z <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    if (edgeHiliteStyle == 1) discard;
    vec3 c = gColor.rgb;
    // edgeHiliteStyle is CMPolyFrameStyle: 1 none, 2 subtle (the face colour darkened, a faint
    // inverse for near-black), 3 light (halfway to white), 4 dark (black)
    if (edgeHiliteStyle == 2) c = c.r + c.g + c.b > 0.5 ? 0.85 * c : 0.15 * (1.0 - c);
    else if (edgeHiliteStyle == 3) c = 0.5 + 0.5 * c;
    else if (edgeHiliteStyle == 4) c = vec3(0.0);
    fragColor = vec4(c, gColor.a);
}
