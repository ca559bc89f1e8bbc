Shader "ForeverSceneEnvironment" { SubShader { Pass { } } }
