Shader "ForeverVegetationInstanced" { SubShader { Pass { } } }
