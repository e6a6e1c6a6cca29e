using UnityEngine;

using BrireTix.Fluvio.ObjectModel;
using BrireTix.FluvioInternal;

namespace BrireTix.Fluvio.Plugins
{
	/// <summary>
	/// Used for plugins that add extra features to FluiD.
	/// </summary>
	public abstract class FluidPlugin : FluvioBase, IFluidObject
	{
		[SerializeField] private Fluid m_Fluid;
		private bool m_Initialized;
		internal int _pluginID = -1;

		/// <summary>
		/// Reset is called when the user hits the Reset button in the Inspector's
		/// context menu or when adding the component the first time.
		/// </summary>
		private void Reset()
		{
			FluvioHelpers.FindLikelyParentFluid( m_Fluid, this, "FluidPlugin" );
		}

		/// <summary>
		/// Any class derived from FluidPlugin and defining OnEnable should call this base method.
		/// </summary>
		protected virtual void OnEnable()
		{
			if ( ( _pluginID == -1 ) && ( m_Fluid ) )
			{
				_pluginID = m_Fluid.AddPlugin_INTERNAL_CALL( this );
			}

			if ( m_Initialized )
			{
				return;
			}

			// Look for a valid Fluid Container in the assignment and parent chain.
			if ( FluvioHelpers.FindLikelyParentFluid( m_Fluid, this, "FluidPlugin" ) )
			{
				Initialize();
				m_Initialized = true;
			}
		}

		/// <summary>
		/// Any class derived from FluidPlugin and defining OnDestroy should call this base method.
		/// </summary>
		protected virtual void OnDestroy()
		{
			if ( ( m_Fluid ) && ( _pluginID != -1 ) )
			{
				m_Fluid.RemovePlugin( this );
			}
		}

		/// <summary>
		/// Override to perform any one-time initialization operations.
		/// </summary>
		protected virtual void Initialize()
		{
		}

		/// <summary>
		/// The Fluid object that this plugin is assigned.
		/// </summary>
		public Fluid fluid
		{
			get{ return m_Fluid; }
			set
			{
				if ( m_Fluid != null )
				{
					// Unregister the plugin from the Fluid container.
					m_Fluid.RemovePlugin( this );
					_pluginID = -1;
				}

				if ( value != null )
				{
					_pluginID = value.AddPlugin( this );

					m_Fluid = value;
				}
			}
		}
	}
}
