// Blank placeholder for missing art: names the shader so Shader.Find finds it; it draws nothing.
Shader "Fluvio/Legacy/Mobile/Fluid Shader (Mobile)"
{
	SubShader
	{
		Pass
		{
		}
	}
}
