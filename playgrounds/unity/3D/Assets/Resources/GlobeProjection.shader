Shader "GlobeProjection" { SubShader { Pass { } } }
