Shader "ForeverTerrainVertexColor" { SubShader { Pass { } } }
