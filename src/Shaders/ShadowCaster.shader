// Blank placeholder for missing art: names the shader so Shader.Find finds it; it draws nothing.
Shader "Hidden/Fluvio/ShadowCaster"
{
	SubShader
	{
		Pass
		{
		}
	}
}
