Shader "WorldEvolution/CultivationAtlas" { SubShader { Pass { } } }
