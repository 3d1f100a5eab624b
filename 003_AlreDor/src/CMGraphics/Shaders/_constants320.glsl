#version 330 core
// Pasted before every stage in Compatibility (3.3) mode.
const int kLightCount = 4;
