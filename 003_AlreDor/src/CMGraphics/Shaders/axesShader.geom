// the mesh has no normals: each triangle is lit by its own
layout(triangles) in;
layout(triangle_strip, max_vertices = 3) out;
uniform mat4 projectionMatrix;
in vec3 gsView[];
out vec3 fNormal;
void main() {
    vec3 n = normalize(cross(gsView[1] - gsView[0], gsView[2] - gsView[0]));
    for (int i = 0; i < 3; i++) {
        fNormal = n;
        gl_Position = projectionMatrix * vec4(gsView[i], 1.0);
        EmitVertex();
    }
    EndPrimitive();
}
