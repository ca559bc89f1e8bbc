Shader "ForeverWater" { SubShader { Pass { } } }
