Shader "ForeverTerrainSplat" { SubShader { Pass { } } }
