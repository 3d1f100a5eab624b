#version 410 core
// Pasted before every stage in Default (4.1 core) mode.
const int kLightCount = 4;
