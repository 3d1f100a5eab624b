layout(location = 0) in vec3 position;
layout(location = 1) in vec4 texCoords;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
uniform ivec3 cellMin;
out vec3 vView;
out vec4 vTex;
out vec2 vOffset;
out float vAlpha;
void main() {
    // the four letters O, C, B, A in the order of the atlas, at the origin and the ends of c, b, a
    vec3 corner = vec3[4](vec3(0.0), vec3(0.0, 0.0, 1.0), vec3(0.0, 1.0, 0.0), vec3(1.0, 0.0, 0.0))[gl_VertexID % 4];
    vView = (orientationMatrix * vec4(corner + vec3(cellMin), 1.0)).xyz - structureCentre.xyz;
    vTex = texCoords;
    vOffset = vec2(0.5, 0.5);
    vAlpha = 1.0;
    gl_Position = vec4(vView, 1.0);
}
