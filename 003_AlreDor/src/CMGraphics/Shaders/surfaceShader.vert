layout(location = 0) in vec3 position;
layout(location = 1) in vec3 normal;
layout(location = 2) in vec3 color;
uniform mat4 projectionMatrix;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
uniform mat4 rotationMatrix;
uniform int useSurfaceColor;
uniform vec4 surfaceColor;
out vec3 fNormal;
out vec4 fColor;
void main() {
    fNormal = mat3(rotationMatrix) * normal;
    fColor = useSurfaceColor == 1 ? surfaceColor : vec4(color, surfaceColor.a);
    gl_Position = projectionMatrix * vec4((orientationMatrix * vec4(position, 1.0)).xyz - structureCentre.xyz, 1.0);
}
