layout(location = 0) in vec3 position;
layout(location = 1) in vec4 color;
uniform mat4 orientationMatrix;
uniform vec4 structureCentre;
out vec3 vView;
out vec3 vColor;
out float vSelected;
out float vAlpha;
void main() {
    vView = (orientationMatrix * vec4(position, 1.0)).xyz - structureCentre.xyz;
    vColor = color.rgb;
    vSelected = 0.0;
    vAlpha = 1.0;
    gl_Position = vec4(vView, 1.0);
}
