/*
 * Renders a fluid's particles through a hidden, disabled child camera into a downsampled temporary
 * texture, optionally blurs them, and composites the result into the main camera's image. OnEnable
 * looks up the shaders and calls ResetFluidEffect. ResetFluidEffect picks a replacement shader
 * from the fluid material's shader and Shader.globalMaximumLOD, and finds or creates the child
 * camera. Each frame, OnPreRender swaps the material's shader and computes m_Blend from the
 * reference point's distance. OnRenderImage then uses m_Blend to interpolate threshold, edge
 * power, skin width, downsample factor and blur between the near and distance values, and
 * OnDisable restores the original shader during play.
 */
using UnityEngine;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
	/// <summary>
	/// Legacy image effect that renders fluid particles as a blurred, thresholded surface.
	/// </summary>
	[RequireComponent(typeof(Camera))]
	[AddComponentMenu("Fluvio/Plugins/Legacy/Fluid Effect")]
	[ImageEffectOpaque]
	[FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidEffect")]
	[ExecuteInEditMode]
	public sealed class FluidEffect : FluidPlugin
	{
		#region Public
		/// <summary>
		/// Whether the fluid should cast shadows.
		/// </summary>
		public bool castShadows
		{
			get {
				return m_CastShadows;
			}
			set {
				m_CastShadows = value;
			}
		}
		
		/// <summary>
		/// The factor by which the fluid render target is downsampled.
		/// </summary>
		public int downsampleFactor
		{
			// Divides the camera's pixel size in OnRenderImage; values below 1 are treated as 1
			// there.
			get {
				return m_DownsampleFactor;
			}
			set {
				m_DownsampleFactor = value;
			}
		}
		
		/// <summary>
		/// The skin width of the fluid surface.
		/// </summary>
		public float skinWidth
		{
			get {
				return m_SkinWidth;
			}
			set {
				m_SkinWidth = value;
			}
		}
		
		/// <summary>
		/// The opacity of the fluid.
		/// </summary>
		public float opacity
		{
			get {
				return m_Opacity;
			}
			set {
				m_Opacity = value;
			}
		}
		
		/// <summary>
		/// The threshold of the fluid surface.
		/// </summary>
		public float threshold
		{
			// Floored at 0.001 before it is passed to the shader as _FluidThreshold.
			get {
				return m_Threshold;
			}
			set {
				m_Threshold = value;
			}
		}
		
		/// <summary>
		/// The edge power of the fluid surface.
		/// </summary>
		public float edgePower
		{
			get {
				return m_EdgePower;
			}
			set {
				m_EdgePower = value;
			}
		}
		
		/// <summary>
		/// The background color used when compositing the fluid.
		/// </summary>
		public Color compositeColor
		{
			// Only the RGB channels are used as the fluid camera's background colour.
			get {
				return m_CompositeColor;
			}
			set {
				m_CompositeColor = value;
			}
		}
		
		/// <summary>
		/// The number of blur iterations.
		/// </summary>
		public int blurIterations
		{
			// Zero skips DoBlur entirely. When blending, the interpolated count is truncated, so 2
			// and 1 at blend 0.5 give 1.
			get {
				return m_BlurIterations;
			}
			set {
				m_BlurIterations = value;
			}
		}
		
		/// <summary>
		/// The spread of each blur iteration.
		/// </summary>
		public float blurSpread
		{
			get {
				return m_BlurSpread;
			}
			set {
				m_BlurSpread = value;
			}
		}
		
		/// <summary>
		/// The reference point used to blend between near and distance settings.
		/// </summary>
		public Transform referencePoint
		{
			// When null, m_Blend stays -1 and the near settings are used without interpolation.
			get {
				return m_ReferencePoint;
			}
			set {
				m_ReferencePoint = value;
			}
		}
		
		/// <summary>
		/// The distance at which the transition to distance settings begins.
		/// </summary>
		public float minTransition
		{
			// Squared before use, because the blend compares squared distances; with 10 and 20 the
			// transition spans 100 to 400.
			get {
				return m_MinTransition;
			}
			set {
				m_MinTransition = value;
			}
		}
		
		/// <summary>
		/// The distance at which the transition to distance settings ends.
		/// </summary>
		public float maxTransition
		{
			get {
				return m_MaxTransition;
			}
			set {
				m_MaxTransition = value;
			}
		}
		
		/// <summary>
		/// The downsample factor at distance.
		/// </summary>
		public int distanceDownsampleFactor
		{
			get {
				return m_DistanceDownsampleFactor;
			}
			set {
				m_DistanceDownsampleFactor = value;
			}
		}
		
		/// <summary>
		/// The skin width at distance.
		/// </summary>
		public float distanceSkinWidth
		{
			get {
				return m_DistanceSkinWidth;
			}
			set {
				m_DistanceSkinWidth = value;
			}
		}
		
		/// <summary>
		/// The threshold at distance.
		/// </summary>
		public float distanceThreshold
		{
			get {
				return m_DistanceThreshold;
			}
			set {
				m_DistanceThreshold = value;
			}
		}
		
		/// <summary>
		/// The edge power at distance.
		/// </summary>
		public float distanceEdgePower
		{
			get {
				return m_DistanceEdgePower;
			}
			set {
				m_DistanceEdgePower = value;
			}
		}
		
		/// <summary>
		/// The number of blur iterations at distance.
		/// </summary>
		public int distanceBlurIterations
		{
			get {
				return m_DistanceBlurIterations;
			}
			set {
				m_DistanceBlurIterations = value;
			}
		}
		
		/// <summary>
		/// The blur spread at distance.
		/// </summary>
		public float distanceBlurSpread
		{
			get {
				return m_DistanceBlurSpread;
			}
			set {
				m_DistanceBlurSpread = value;
			}
		}
		
		/// <summary>
		/// Gets the camera used to render the fluid.
		/// </summary>
		public Camera GetFluidCamera()
		{
			// Null until ResetFluidEffect has run.
			return m_FluidCamera;
		}
		
		/// <summary>
		/// Resets the fluid effect, selecting replacement shaders and creating the fluid camera if needed.
		/// </summary>
		public void ResetFluidEffect()
		{
			if(!fluid)
				return;
			
			// Restores any earlier swap first, so the name comparison below sees the fluid's own
			// shader rather than a replacement.
			if(m_OriginalShader)
			{
				fluid.sharedMaterial.shader = m_OriginalShader;
				m_ReplaceShader = null;
				m_OriginalShader = null;
			}
			
			if(fluid.sharedMaterial != null)
			{
				// Shaders are matched by their ToString text. Each branch falls back to a lower
				// quality shader when the global maximum LOD is too low; for example, the high
				// quality shader at LOD 450 is replaced by the medium one.
				string shaderName = fluid.sharedMaterial.shader.ToString();
				
				if(shaderName == m_LowQualityShader.ToString())
				{
					m_OriginalShader = m_LowQualityShader;
					if(Shader.globalMaximumLOD >= 200)
						m_ReplaceShader = m_LowQualityShader;
					else if(Application.isPlaying)
						m_Disable = true;
				}
				else if(shaderName == m_MediumQualityShader.ToString())
				{
					m_OriginalShader = m_MediumQualityShader;
					if(Shader.globalMaximumLOD >= 400)
						m_ReplaceShader = m_MediumQualityShader;
					else if(Shader.globalMaximumLOD >= 200)
						m_ReplaceShader = m_LowQualityShader;
					else if(Application.isPlaying)
						m_Disable = true;
				}
				else if(shaderName == m_HighQualityShader.ToString())
				{
					m_OriginalShader = m_HighQualityShader;
					if(Shader.globalMaximumLOD >= 600)
						m_ReplaceShader = m_HighQualityShader;
					else if(Shader.globalMaximumLOD >= 400)
						m_ReplaceShader = m_MediumQualityShader;
					else if(Shader.globalMaximumLOD >= 200)
						m_ReplaceShader = m_LowQualityShader;
					else if(Application.isPlaying)
						m_Disable = true;
				}
				else if(shaderName == m_MobileShader.ToString())
				{
					m_OriginalShader = m_MobileShader;
					if(Shader.globalMaximumLOD >= 100)
					{
						m_ReplaceShader = m_MobileShader;
						// The mobile path turns off depth and shadows, so _SkinWidth is never set
						// and the shadow caster shader is not used.
						m_UseDepthTexture = false;
						m_CastShadows = false;
					}
					else if(Application.isPlaying)
					{
						m_Disable = true;
					}
				}
				else if(Application.isPlaying)
				{
					// In play mode an unrecognised shader only raises the flag; OnPreRender acts
					// on it by setting enabled to false.
					m_Disable = true;
				}
			}
			
			// Reuses an existing child camera with this name, so repeated resets do not create a
			// second one.
			if(!m_FluidCamera)
			{
				Camera[] cameras = GetComponentsInChildren<Camera>(true);
				foreach(Camera cam in cameras)
				{
					if(cam.name == "_Fluvio-FluidCamera")
					{
						m_FluidCamera = cam;
						break;
					}
				}
			}
			
			if(!m_FluidCamera)
			{
				GameObject go = new GameObject();
				go.name = "_Fluvio-FluidCamera";
				go.transform.parent = transform;
				// Hidden from the hierarchy and left out of saved scenes.
				go.hideFlags = HideFlags.HideAndDontSave;
				m_FluidCamera = go.AddComponent<Camera>();
				m_FluidCamera.CopyFrom(camera);
				m_FluidCamera.clearFlags = CameraClearFlags.SolidColor;
				// Disabled so it renders only when OnRenderImage calls RenderWithShader on it.
				m_FluidCamera.enabled = false;
			}
		}
		
		#endregion
		
		#region Private
		
		/// <summary>
		/// Created on first use from the composite shader. The backing field is static, so all
		/// instances share one material.
		/// </summary>
		Material _material
		{
			get {
				if(m_Material == null)
				{
					m_Material = new Material(m_CompositeShader);
					m_Material.hideFlags = HideFlags.HideAndDontSave;
				}
				return m_Material;
			}
		}
		
		Material _materialBlur
		{
			get {
				if(m_MaterialBlur == null)
				{
					m_MaterialBlur = new Material(m_BlurShader);
					m_MaterialBlur.hideFlags = HideFlags.HideAndDontSave;
				}
				return m_MaterialBlur;
			}
		}
		
		/// <summary>
		/// Copies the source into the first of two quarter-size temporaries, then ping-pongs
		/// FourTapCone passes between them. After an even number of passes the result is in buffer,
		/// after an odd number in buffer2, and the final check picks the right one. For example, 2
		/// passes go buffer to buffer2 and back, leaving oddEven true, so buffer is copied.
		/// </summary>
		void DoBlur(RenderTexture source, RenderTexture destination)
		{
			RenderTexture buffer = RenderTexture.GetTemporary(source.width / 4, source.height / 4, 0);
			RenderTexture buffer2 = RenderTexture.GetTemporary(source.width / 4, source.height / 4, 0);
			
			DownSample4x(source, buffer);
			
			bool oddEven = true;
			int iterations = m_Blend >= 0 ? (int)Mathf.Lerp(m_BlurIterations, m_DistanceBlurIterations, m_Blend) : m_BlurIterations;
			
			for(int i = 0; i < iterations; i++)
			{
				if(oddEven)
					FourTapCone(buffer, buffer2, i);
				else
					FourTapCone(buffer2, buffer, i);
				oddEven = !oddEven;
			}
			
			if(oddEven)
				Graphics.Blit(buffer, destination);
			else
				Graphics.Blit(buffer2, destination);
			
			// Both temporaries are released on every call, after the result has been copied out.
			RenderTexture.ReleaseTemporary(buffer);
			RenderTexture.ReleaseTemporary(buffer2);
		}
		
		/// <summary>
		/// Samples four diagonal taps whose offset grows with each pass; with spread 0.8, pass 0
		/// uses 0.5 and pass 1 uses 1.3.
		/// </summary>
		void FourTapCone(RenderTexture source, RenderTexture dest, int iteration)
		{
			float spread = m_Blend >= 0 ? Mathf.Lerp(m_BlurSpread, m_DistanceBlurSpread, m_Blend) : m_BlurSpread;
			float offset = 0.5f + iteration * spread;
			Graphics.BlitMultiTap(source, dest, _materialBlur,
				new Vector2(-offset, -offset),
				new Vector2(-offset, offset),
				new Vector2(offset, offset),
				new Vector2(offset, -offset));
		}
		
		/// <summary>
		/// Samples four diagonal neighbours at a fixed offset of 1 while writing into the smaller
		/// target.
		/// </summary>
		void DownSample4x(RenderTexture source, RenderTexture dest)
		{
			float offset = 1.0f;
			Graphics.BlitMultiTap(source, dest, _materialBlur,
				new Vector2(-offset, -offset),
				new Vector2(-offset, offset),
				new Vector2(offset, offset),
				new Vector2(offset, -offset));
		}
		
		protected override void OnEnable()
		{
			base.OnEnable();
			
			// Each shader is looked up by name only when serialization has not already assigned
			// it.
			if(!m_ShadowCasterShader)
				m_ShadowCasterShader = Shader.Find("Hidden/Fluvio/ShadowCaster");
			if(!m_CompositeShader)
				m_CompositeShader = Shader.Find("Hidden/Fluvio/Composite");
			if(!m_BlurShader)
				m_BlurShader = Shader.Find("Hidden/Fluvio/Blur");
			if(!m_HighQualityShader)
				m_HighQualityShader = Shader.Find("Fluvio/Legacy/Fluid Shader (High Quality)");
			if(!m_MediumQualityShader)
				m_MediumQualityShader = Shader.Find("Fluvio/Legacy/Fluid Shader (Medium Quality)");
			if(!m_LowQualityShader)
				m_LowQualityShader = Shader.Find("Fluvio/Legacy/Fluid Shader (Low Quality)");
			if(!m_MobileShader)
				m_MobileShader = Shader.Find("Fluvio/Legacy/Mobile/Fluid Shader (Mobile)");
			
			// Kept so OnDisable can restore the material's shader.
			if(fluid)
				m_Mat = fluid.sharedMaterial;
			
			// Edit mode stops here, so the support checks and ResetFluidEffect run only during
			// play.
			if(!Application.isPlaying)
				return;
			
			if(!SystemInfo.supportsImageEffects)
			{
				Debug.Log("Current platform does not support image effects.");
				enabled = false;
				return;
			}
			
			// Unlike the image-effect check, this one does not return, so ResetFluidEffect still
			// runs.
			if(!m_CompositeShader || !m_CompositeShader.isSupported)
			{
				Debug.Log("Current platform does not support the composite shader.");
				enabled = false;
			}
			
			if(!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth))
			{
				// The message is skipped in the editors, but depth and shadows are turned off
				// either way.
				if(Application.platform != RuntimePlatform.OSXEditor && Application.platform != RuntimePlatform.WindowsEditor)
				{
					Debug.Log("Current platform does not support depth textures.");
				}
				m_UseDepthTexture = false;
				m_CastShadows = false;
			}
			
			ResetFluidEffect();
		}
		
		protected override void OnDestroy()
		{
			if(m_Material)
				DestroyImmediate(m_Material);
			if(m_MaterialBlur)
				DestroyImmediate(m_MaterialBlur);
			
			// Materials are destroyed in either mode; the base teardown runs only in play mode.
			if(Application.isPlaying)
				base.OnDestroy();
		}
		
		void OnPreRender()
		{
			if(!Application.isPlaying)
				return;
			if(!m_FluidCamera)
				return;
			if(!fluid)
				return;
			if(!fluid.sharedMaterial)
				return;
			
			// ResetFluidEffect sets this when no shader usable at the current LOD was found.
			if(m_Disable)
			{
				enabled = false;
				return;
			}
			
			m_FluidCamera.orthographicSize = camera.orthographicSize;
			m_FluidCamera.fieldOfView = camera.fieldOfView;
			m_FluidCamera.rect = camera.rect;
			
			// A mask with only the fluid's layer set; OnRenderImage gives it to the fluid camera
			// so that camera draws only the fluid.
			m_LayerMask = 1 << fluid.layer;
			
			// With shadows on, the main camera draws the fluid layer using the shadow caster
			// shader. With shadows off, the layer is culled from the main camera and the material
			// carries the replacement shader.
			if(m_CastShadows)
			{
				camera.cullingMask |= 1 << fluid.layer;
				fluid.sharedMaterial.shader = m_ShadowCasterShader;
			}
			else
			{
				camera.cullingMask &= ~(1 << fluid.layer);
				fluid.sharedMaterial.shader = m_ReplaceShader;
			}
			
			if(m_ReferencePoint)
			{
				// Squared distances avoid a square root. InverseLerp clamps to 0..1; for example,
				// a distance of 15 with transitions 10 and 20 gives (225-100)/(400-100), about
				// 0.42.
				float sqrDistance = (m_ReferencePoint.position - transform.position).sqrMagnitude;
				m_Blend = Mathf.InverseLerp(m_MinTransition * m_MinTransition, m_MaxTransition * m_MaxTransition, sqrDistance);
			}
			else
			{
				// -1 means there is no reference point; every later use checks m_Blend >= 0 before
				// interpolating.
				m_Blend = -1;
			}
			
			// Depth is requested only when no mode is set, so an existing mode such as
			// depth-normals is kept.
			if(m_UseDepthTexture && camera.depthTextureMode == DepthTextureMode.None)
				camera.depthTextureMode = DepthTextureMode.Depth;
		}
		
		void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			// Outside play, or without the fluid camera, fluid or material, the image passes
			// through unchanged.
			if(!Application.isPlaying || !m_FluidCamera || !fluid || !fluid.sharedMaterial)
			{
				Graphics.Blit(source, destination);
				return;
			}
			
			if(m_Blend >= 0)
			{
				// Both ends are floored at 0.001 before interpolating; near 0.125 and distance
				// 0.05 at blend 0.4 give 0.095.
				Shader.SetGlobalFloat("_FluidThreshold", Mathf.Lerp(Mathf.Max(0.001f, m_Threshold), Mathf.Max(0.001f, m_DistanceThreshold), m_Blend));
				Shader.SetGlobalFloat("_FluidEdgePower", Mathf.Lerp(m_EdgePower, m_DistanceEdgePower, m_Blend));
			}
			else
			{
				Shader.SetGlobalFloat("_FluidThreshold", Mathf.Max(0.001f, m_Threshold));
				Shader.SetGlobalFloat("_FluidEdgePower", m_EdgePower);
			}
			
			Shader.SetGlobalFloat("_FluidOpacity", m_Opacity);
			
			if(m_UseDepthTexture)
			{
				if(m_Blend >= 0)
					Shader.SetGlobalFloat("_SkinWidth", Mathf.Lerp(m_SkinWidth, m_DistanceSkinWidth, m_Blend));
				else
					Shader.SetGlobalFloat("_SkinWidth", m_SkinWidth);
			}
			
			int factor;
			// The interpolated factor is truncated and floored at 1; for example, 1 and 3 at blend
			// 0.5 give 2, and a near value of 0 gives 1.
			if(m_Blend >= 0)
				factor = Mathf.Max(1, (int)Mathf.Lerp(m_DownsampleFactor, m_DistanceDownsampleFactor, m_Blend));
			else
				factor = Mathf.Max(1, m_DownsampleFactor);
			
			m_FluidCamera.cullingMask = m_LayerMask;
			m_FluidCamera.backgroundColor = new Color(m_CompositeColor.r, m_CompositeColor.g, m_CompositeColor.b, -1);
			
			// Both targets share the downsampled size; a 1920x1080 camera with factor 2 gives
			// 960x540.
			m_ParticlesRT = RenderTexture.GetTemporary((int)camera.pixelWidth / factor, (int)camera.pixelHeight / factor);
			m_ParticlesRT2 = RenderTexture.GetTemporary((int)camera.pixelWidth / factor, (int)camera.pixelHeight / factor);
			
			m_FluidCamera.targetTexture = m_ParticlesRT;
			// Draws the fluid layer into m_ParticlesRT with the replacement shader, using the
			// "Fluvio" replacement tag.
			m_FluidCamera.RenderWithShader(m_ReplaceShader, "Fluvio");
			
			// Converts the source's texel offset to pixels by scaling it by the source size; it is
			// passed as the single composite tap.
			Vector2 texelOffset = Vector2.Scale(source.GetTexelOffset(), new Vector2(source.width, source.height));
			
			// Recomputes the same truncated iteration count that DoBlur uses, so with zero
			// iterations the unblurred particles are composited directly.
			if((m_Blend >= 0 ? (int)Mathf.Lerp(m_BlurIterations, m_DistanceBlurIterations, m_Blend) : m_BlurIterations) > 0)
			{
				DoBlur(m_ParticlesRT, m_ParticlesRT2);
				// Composites onto source, which is then copied to destination.
				Graphics.BlitMultiTap(m_ParticlesRT2, source, _material, texelOffset);
			}
			else
			{
				Graphics.BlitMultiTap(m_ParticlesRT, source, _material, texelOffset);
			}
			
			RenderTexture.ReleaseTemporary(m_ParticlesRT);
			RenderTexture.ReleaseTemporary(m_ParticlesRT2);
			
			Graphics.Blit(source, destination);
		}
		
		void OnDisable()
		{
			if(!Application.isPlaying)
				return;
			
			// Restores the shader through m_Mat, captured in OnEnable, and clears both shader
			// fields so the next reset starts from the original.
			if(m_OriginalShader)
			{
				m_Mat.shader = m_OriginalShader;
				m_ReplaceShader = null;
				m_OriginalShader = null;
			}
		}
		
		[SerializeField]
		Transform m_ReferencePoint;
		RenderTexture m_ParticlesRT;
		RenderTexture m_ParticlesRT2;
		static Material m_Material;
		static Material m_MaterialBlur;
		[SerializeField, HideInInspector]
		Shader m_ShadowCasterShader;
		[SerializeField, HideInInspector]
		Shader m_BlurShader;
		[SerializeField, HideInInspector]
		Shader m_CompositeShader;
		[SerializeField, HideInInspector]
		Shader m_HighQualityShader;
		[SerializeField, HideInInspector]
		Shader m_MediumQualityShader;
		[SerializeField, HideInInspector]
		Shader m_LowQualityShader;
		[SerializeField, HideInInspector]
		Shader m_MobileShader;
		[SerializeField, HideInInspector]
		Material m_Mat;
		/// <summary>
		/// Set by ResetFluidEffect when the material's shader is recognised; while non-null, the
		/// material's shader may be swapped and must be restored.
		/// </summary>
		Shader m_OriginalShader;
		Shader m_ReplaceShader;
		Camera m_FluidCamera;
		LayerMask m_LayerMask;
		bool m_Disable;
		[SerializeField]
		bool m_CastShadows = true;
		[SerializeField]
		int m_DownsampleFactor = 1;
		[SerializeField]
		float m_SkinWidth = 0.5f;
		[SerializeField]
		float m_Opacity = 0.1f;
		[SerializeField]
		float m_Threshold = 0.125f;
		[SerializeField]
		float m_EdgePower = 1.2f;
		[SerializeField]
		Color m_CompositeColor = Color.black;
		[SerializeField]
		int m_BlurIterations = 2;
		[SerializeField]
		float m_BlurSpread = 0.8f;
		[SerializeField]
		float m_MinTransition = 10;
		[SerializeField]
		float m_MaxTransition = 20;
		[SerializeField]
		int m_DistanceDownsampleFactor = 1;
		[SerializeField]
		float m_DistanceSkinWidth = 0.125f;
		[SerializeField]
		float m_DistanceThreshold = 0.05f;
		[SerializeField]
		float m_DistanceEdgePower = 1.2f;
		[SerializeField]
		int m_DistanceBlurIterations = 1;
		[SerializeField]
		float m_DistanceBlurSpread = 0.4f;
		/// <summary>
		/// Cleared by OnEnable on platforms without depth textures and by the mobile shader path.
		/// While false, _SkinWidth is not set and no depth mode is requested.
		/// </summary>
		bool m_UseDepthTexture = true;
		/// <summary>
		/// Stays -1 until OnPreRender runs with a reference point; values from 0 to 1 select
		/// between the near and distance settings.
		/// </summary>
		float m_Blend = -1;
		
		#endregion
	}
}
