/*
 * Evaluates the Spiky kernel and its gradient for an offset vector; the solver uses only the
 * gradient, for pressure forces. Squared distances beyond the kernel size give zero, and tiny ones
 * are floored at the base class's minimum.
 */
using System;
using UnityEngine;

using BrireTix.Fluvio.ObjectModel;

namespace BrireTix.Fluvio.Solvers
{
	/// <summary>
	/// Implementation of the Spiky kernel for SPH calculations.
	/// </summary>
	internal sealed class SpikyKernel : SmoothingKernel
	{
		public SpikyKernel()
		{
		}

		public SpikyKernel( float kernelSize ) : base( kernelSize )
		{
		}

		protected override void CalculateFactor()
		{
			_factor = 15.0f / ( Mathf.PI * _kernelSize6 );
		}

		public override float Calculate( ref Vector3 distance )
		{
			float length = distance.sqrMagnitude;

			if ( length > _kernelSizeSq )
			{
				return 0f;
			}

			if ( length < _minKernelSize )
			{
				length = _minKernelSize;
			}

			float temp = _kernelSize - Mathf.Sqrt( length );
			return _factor * temp * temp * temp;
		}

		public override Vector3 CalculateGradient( ref Vector3 distance )
		{
			float length = distance.sqrMagnitude;

			if ( length > _kernelSizeSq )
			{
				return Vector3.zero;
			}

			if ( length < _minKernelSize )
			{
				// The floor keeps the later division by length finite when two particles share a
				// position.
				length = _minKernelSize;
			}

			length = Mathf.Sqrt( length );
			// Example: size 1 and distance 0.5 give -factor times 3 times 0.25 divided by 0.5,
			// that is -1.5 times factor, which then scales the offset.
			float gradient = -_factor * 3.0f * ( _kernelSize - length ) * ( _kernelSize - length ) / length;

			return new Vector3(
				distance.x * gradient,
				distance.y * gradient,
				distance.z * gradient );
		}

		public override float CalculateLaplacian( ref Vector3 distance )
		{
			// Calling this always throws, so this kernel must not be used where a Laplacian is
			// needed.
			throw new NotSupportedException( "The Spiky kernel does not provide a Laplacian." );
		}
	}
}
