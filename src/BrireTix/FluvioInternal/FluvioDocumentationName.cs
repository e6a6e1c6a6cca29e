using System;

namespace BrireTix.FluvioInternal
{
	/// <summary>
	/// Names the documentation page of a component.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class, Inherited = false )]
	public sealed class FluvioDocumentationName : Attribute
	{
		public FluvioDocumentationName( string name )
		{
			this.name = name;
		}

		public string name { get; private set; }
	}
}
