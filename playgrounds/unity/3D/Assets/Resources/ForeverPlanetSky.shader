Shader "ForeverPlanetSky" { SubShader { Pass { } } }
