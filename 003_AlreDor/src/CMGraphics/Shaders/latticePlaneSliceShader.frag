uniform sampler3D volumeTexture0;
uniform sampler2DArray transferFunctions;
uniform float transferFunction0;
uniform vec2 threshold0;
uniform vec3 offset0;
uniform vec3 range0;
uniform int isTransparent;
uniform sampler2D depthMinima;
in vec3 fTex;
in vec4 fColor;
out vec4 fragColor;
void main() {
    if (isTransparent == 1 && gl_FragCoord.z <= texelFetch(depthMinima, ivec2(gl_FragCoord.xy), 0).r) discard;
    // the volume is stored with z fastest, so its texture axes run z, y, x
    vec3 t = offset0 + clamp(fTex, 0.0, 1.0) * range0;
    float value = texture(volumeTexture0, t.zyx).r;
    float v = clamp((value - threshold0.x) / max(threshold0.y - threshold0.x, 1e-6), 0.0, 1.0);
    vec4 c = texture(transferFunctions, vec3(v, 0.5, transferFunction0));
    fragColor = vec4(c.rgb, fColor.a);
}
