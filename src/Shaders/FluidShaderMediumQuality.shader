// Blank placeholder for missing art: names the shader so Shader.Find finds it; it draws nothing.
Shader "Fluvio/Legacy/Fluid Shader (Medium Quality)"
{
	SubShader
	{
		Pass
		{
		}
	}
}
