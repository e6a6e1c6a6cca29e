using UnityEngine;

using BrireTix.Fluvio;
using BrireTix.Fluvio.ObjectModel;

namespace BrireTix.FluvioInternal
{
	public static class FluvioHelpers
	{
		/// <summary>
		/// Answers true when a fluid is assigned; otherwise looks for a Fluid on the component's
		/// object and its parents, and hands the one found to the component.
		/// </summary>
		public static bool FindLikelyParentFluid( Fluid fluid, Component component, string typeName )
		{
			if ( fluid )
			{
				return true;
			}

			for ( Transform t = component.transform; t != null; t = t.parent )
			{
				Fluid found = t.GetComponent<Fluid>();
				if ( found )
				{
					( ( IFluidObject ) component ).fluid = found;
					return true;
				}
			}

			Debug.LogWarning( typeName + " (" + component.name + ") : No Fluid assigned or found in the parent chain." );
			return false;
		}
	}
}
