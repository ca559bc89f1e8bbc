Shader "ForeverPrecipitation" { SubShader { Pass { } } }
