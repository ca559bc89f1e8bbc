Shader "ForeverLava" { SubShader { Pass { } } }
