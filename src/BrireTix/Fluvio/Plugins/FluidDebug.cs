/*
 * Draws debug lines for every fluid particle after the attached camera renders, and keeps an
 * on-screen text line with particle counts. Initialize builds a shared line material and, when
 * text is enabled, a hidden GUIText object. Update decides whether drawing is on, either always or
 * toggled by a key, and refreshes the text. OnPostRender then copies the fluid's particles and
 * emits GL line segments for velocities, density-coloured circles and smoothing radii. The
 * m_Pressed flag is the only state that Update hands to OnPostRender.
 */
using System;
using UnityEngine;
using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
	/// <summary>
	/// A Camera is required because Unity sends OnPostRender only to components on a camera's
	/// GameObject.
	/// </summary>
	[AddComponentMenu("Fluvio/Plugins/Fluid Debug")]
	[FluvioDocumentationName("BrireTix.Fluvio.Plugins.FluidDebug")]
	[RequireComponent(typeof(Camera))]
	public sealed class FluidDebug : FluidPlugin
	{
		/// <summary>
		/// Starting value for m_Pressed, so with key toggling the drawing can begin either on or
		/// off.
		/// </summary>
		[SerializeField]
		private  bool                   m_InitialState = true;
		[SerializeField]
		private  bool                   m_DrawVelocity = true;
		[SerializeField]
		private  bool                   m_DrawParticles = true;
		[SerializeField]
		private  bool                   m_DrawSmoothingDistances;
		[SerializeField]
		private  bool                   m_DrawBroadPhase;
		[SerializeField]
		private  bool                   m_DrawOnKeyPress;
		[SerializeField]
		private  KeyCode                m_Key = KeyCode.L;
		[SerializeField]
		private  Color                  m_LineColor = Color.white;
		[SerializeField]
		private  Color                  m_DensityColor1 = Color.red;
		[SerializeField]
		private  Color                  m_DensityColor2 = Color.blue;
		[SerializeField]
		private  bool                   m_ShowDebugText = true;
		[SerializeField]
		private  bool                   m_InvertText;
		[SerializeField]
		private  Vector2                m_DebugTextPosition = new Vector2(0.02f, 0.2f);
		[SerializeField]
		private  TextAlignment          m_DebugTextAlignment;
		[SerializeField]
		private  TextAnchor             m_DebugTextAnchor = TextAnchor.LowerLeft;
		
		/// <summary>
		/// Static, so one material is shared by every instance and built once; CreateMaterial uses
		/// Unity's destroyed-object test, so the material is rebuilt if it was destroyed.
		/// </summary>
		private static  Material        m_Material;
		/// <summary>
		/// Whether drawing is on; written by Initialize and Update, read by OnPostRender.
		/// </summary>
		private         bool            m_Pressed;
		private         GUIText         m_DebugText;
		/// <summary>
		/// Buffer refilled by fluid.GetParticles on each render; passed by ref so the fluid can
		/// reuse or replace it.
		/// </summary>
		private         FluidParticle[] m_Particles;
		
		public bool initialState
		{
			get
			{
				return m_InitialState;
			}
			set
			{
				m_InitialState = value;
			}
		}

		public bool drawVelocity
		{
			get
			{
				return m_DrawVelocity;
			}
			set
			{
				m_DrawVelocity = value;
			}
		}

		public bool drawParticles
		{
			get
			{
				return m_DrawParticles;
			}
			set
			{
				m_DrawParticles = value;
			}
		}

		public bool drawSmoothingDistances
		{
			get
			{
				return m_DrawSmoothingDistances;
			}
			set
			{
				m_DrawSmoothingDistances = value;
			}
		}

		public bool drawBroadPhase
		{
			get
			{
				return m_DrawBroadPhase;
			}
			set
			{
				m_DrawBroadPhase = value;
			}
		}

		public bool drawOnKeyPress
		{
			get
			{
				return m_DrawOnKeyPress;
			}
			set
			{
				m_DrawOnKeyPress = value;
			}
		}

		public KeyCode key
		{
			get
			{
				return m_Key;
			}
			set
			{
				m_Key = value;
			}
		}

		public Color lineColor
		{
			get
			{
				return m_LineColor;
			}
			set
			{
				m_LineColor = value;
			}
		}

		public Color densityColor1
		{
			get
			{
				return m_DensityColor1;
			}
			set
			{
				m_DensityColor1 = value;
			}
		}

		public Color densityColor2
		{
			get
			{
				return m_DensityColor2;
			}
			set
			{
				m_DensityColor2 = value;
			}
		}

		public bool showDebugText
		{
			get
			{
				return m_ShowDebugText;
			}
			set
			{
				m_ShowDebugText = value;
			}
		}

		public bool invertText
		{
			get
			{
				return m_InvertText;
			}
			set
			{
				m_InvertText = value;
			}
		}

		public Vector2 debugTextPosition
		{
			get
			{
				return m_DebugTextPosition;
			}
			set
			{
				m_DebugTextPosition = value;
			}
		}

		public TextAlignment debugTextAlignment
		{
			get
			{
				return m_DebugTextAlignment;
			}
			set
			{
				m_DebugTextAlignment = value;
			}
		}

		public TextAnchor debugTextAnchor
		{
			get
			{
				return m_DebugTextAnchor;
			}
			set
			{
				m_DebugTextAnchor = value;
			}
		}

		private static void CreateMaterial()
		{
			if (!m_Material)
			{
				// Builds an alpha-blended material from inline shader source, with depth writes
				// and culling off so lines show from any side and do not hide one another; the
				// hide flags keep the material and its shader out of the hierarchy and out of
				// saved scenes.
				m_Material = new Material("Shader \"Lines/Colored Blended\" {" + "SubShader { Pass { " + "    Blend SrcAlpha OneMinusSrcAlpha " + "    ZWrite Off Cull Off Fog { Mode Off } " + "    BindChannels {" + "     Bind \"vertex\", vertex Bind \"color\", color }} } }");
				m_Material.hideFlags = HideFlags.HideAndDontSave;
				m_Material.shader.hideFlags = HideFlags.HideAndDontSave;
			}
		}

		/// <summary>
		/// Draws three eight-segment circles around center in the XY, YZ and XZ planes, which
		/// together form a wire sphere. Each step advances a quarter of pi radians (0.7853982), so
		/// eight steps make a full turn. It must run between GL.Begin(GL.LINES) and GL.End, because
		/// each pair of vertices forms one segment.
		/// </summary>
		private static void DrawCircle(Vector3 center, float radius)
		{
			float angle = 0f;
			for (int i = 0; i < 8; i++)
			{
				float sin = Mathf.Sin(angle);
				float cos = Mathf.Cos(angle);
				float nextSin = Mathf.Sin(angle + 0.7853982f);
				float nextCos = Mathf.Cos(angle + 0.7853982f);
				Vector3 start = center + radius * new Vector3(cos, sin, 0f);
				Vector3 end = center + radius * new Vector3(nextCos, nextSin, 0f);
				GL.Vertex3(start.x, start.y, start.z);
				GL.Vertex3(end.x, end.y, end.z);
				start = center + radius * new Vector3(0f, sin, cos);
				end = center + radius * new Vector3(0f, nextSin, nextCos);
				GL.Vertex3(start.x, start.y, start.z);
				GL.Vertex3(end.x, end.y, end.z);
				start = center + radius * new Vector3(cos, 0f, sin);
				end = center + radius * new Vector3(nextCos, 0f, nextSin);
				GL.Vertex3(start.x, start.y, start.z);
				GL.Vertex3(end.x, end.y, end.z);
				angle = angle + 0.7853982f;
			}
		}

		public GUIText GetDebugText()
		{
			return m_DebugText;
		}

		protected override void Initialize()
		{
			// This is a static field, so the setting applies to all fluids and not only to this
			// one.
			FluidProfiler._enableDiagnostics = true;
			// When key toggling is off, Update may override this value on the first frame.
			m_Pressed = m_InitialState;
			CreateMaterial();
			// The text object is created only once; a later Initialize reuses the existing one.
			if (m_ShowDebugText && !m_DebugText)
			{
				GameObject textObject = new GameObject();
				textObject.name = string.Concat("_Fluvio - Debug Information (", base.fluid.gameObject.name, ")");
				textObject.hideFlags = HideFlags.HideInHierarchy;
				// GUIText reads its transform position as viewport coordinates, so the default
				// (0.02, 0.2) places the text near the lower left of the screen.
				textObject.transform.position = m_DebugTextPosition;
				this.m_DebugText = textObject.AddComponent<GUIText>();
				this.m_DebugText.alignment = this.m_DebugTextAlignment;
				this.m_DebugText.anchor = this.m_DebugTextAnchor;
				if (this.m_InvertText)
				{
					// Black text, for use on light backgrounds.
					this.m_DebugText.material.color = Color.black;
				}
			}
		}

		protected override void OnDestroy()
		{
			if (this.m_DebugText != null)
			{
				UnityEngine.Object.DestroyImmediate(this.m_DebugText.gameObject);
			}
			base.OnDestroy();
		}

		private void OnDisable()
		{
			if (m_DebugText)
			{
				this.m_DebugText.enabled = false;
			}
		}

		private void OnPostRender()
		{
			// Unity's null test also catches a fluid that has been destroyed.
			if (!this.fluid)
			{
				return;
			}
			if (this.fluid.particleCount == 0)
			{
				return;
			}
			this.fluid.GetParticles(ref this.m_Particles);
			if (this.m_Pressed)
			{
				if (this.m_DrawBroadPhase)
				{
					this.fluid.DrawDebug(base.GetComponent<Camera>());
				}
				// SetPass must come before GL.Begin so the lines use the blended line material.
				FluidDebug.m_Material.SetPass(0);
				GL.Begin(GL.LINES);
				// Begin and End stay paired even when no particle is active.
				if (this.fluid.activeParticleCount > 0)
				{
					for (int i = 0; i < this.m_Particles.Length; i++)
					{
						FluidParticle particle = this.m_Particles[i];
						if (particle.enabled)
						{
							Vector3 start = particle.position;
							// The velocity line runs from the position to position plus velocity,
							// so its length equals the velocity's magnitude in world units.
							Vector3 end = particle.position + particle.velocity;
							if (this.m_DrawVelocity)
							{
								GL.Color(this.m_LineColor);
								GL.Vertex3(start.x, start.y, start.z);
								GL.Vertex3(end.x, end.y, end.z);
							}
							if (this.m_DrawParticles)
							{
								// Color.Lerp clamps its factor to 0..1. A particle at the initial
								// density gets m_DensityColor2, one at half that density gets the
								// midpoint of the two colours, and anything denser stays at
								// m_DensityColor2.
								GL.Color(Color.Lerp(this.m_DensityColor1, this.m_DensityColor2, particle.density / this.fluid.initialDensity));
								// The inner circle's radius is half the smoothing distance; the
								// smoothing-distance option draws the full radius.
								FluidDebug.DrawCircle(particle.position, particle.smoothingDistance * 0.5f);
							}
							if (this.m_DrawSmoothingDistances)
							{
								// Multiplying by 0.5 also halves alpha, so the outer circles stay
								// fainter than the velocity lines.
								GL.Color(this.m_LineColor * 0.5f);
								FluidDebug.DrawCircle(particle.position, particle.smoothingDistance);
							}
						}
					}
				}
				GL.End();
			}
		}

		private void Update()
		{
			if (!this.fluid)
			{
				return;
			}
			// Without key toggling, drawing is forced on for as long as velocity drawing is
			// enabled.
			if (!this.m_DrawOnKeyPress)
			{
				if (this.m_DrawVelocity)
				{
					this.m_Pressed = true;
				}
			}
			else if (Input.GetKeyDown(this.m_Key))
			{
				this.m_Pressed = !this.m_Pressed;
			}
			if (this.m_DebugText)
			{
				// Shows the active count against the allocated slots, refreshed every frame.
				this.m_DebugText.text = string.Format("{0} - Particles: {1} | Allocated: {2}", this.fluid.name, this.fluid.activeParticleCount, this.fluid.particleCount);
			}
		}
	}
}
