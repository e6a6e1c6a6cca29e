/*
 * Evaluates the Poly6 smoothing kernel, its gradient and its Laplacian for one offset vector
 * between two particles; the solver uses it to sum densities. Each method works on squared
 * distance, returns zero past the kernel size and floors the squared distance at the base class's
 * minimum.
 */
using UnityEngine;

using BrireTix.Fluvio.ObjectModel;

namespace BrireTix.Fluvio.Solvers
{
	/// <summary>
	/// Implementation of Poly6 kernel for SPH calculations.
	/// </summary>
	internal sealed class Poly6Kernel : SmoothingKernel
	{
		public Poly6Kernel()
		{
		}

		public Poly6Kernel( float kernelSize ) : base( kernelSize )
		{
		}

		protected override void CalculateFactor()
		{
			// Runs from the base constructor and from Initialize after _kernelSize9 is set; with
			// size 1 the factor is about 1.567.
			_factor = 315.0f / ( 64.0f * Mathf.PI * _kernelSize9 );
		}

		public override float Calculate( ref Vector3 distance )
		{
			float x = distance.sqrMagnitude;

			if ( x > _kernelSizeSq )
			{
				return 0f;
			}

			if ( x < _minKernelSize )
			{
				x = _minKernelSize;
			}

			// Example: size 1 and squared distance 0.5 give y 0.5 and a result of factor times
			// 0.125.
			float y = _kernelSizeSq - x;
			return _factor * y * y * y;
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
				length = _minKernelSize;
			}

			float temp = _kernelSizeSq - length;
			float gradient = -_factor * 6.0f * temp * temp;

			return new Vector3(
				distance.x * gradient,
				distance.y * gradient,
				distance.z * gradient );
		}

		public override float CalculateLaplacian( ref Vector3 distance )
		{
			float x = distance.sqrMagnitude;

			if ( x > _kernelSizeSq )
			{
				return 0;
			}

			if ( x < _minKernelSize )
			{
				x = _minKernelSize;
			}
			
			float y = _kernelSizeSq - x;
			float z = x - ( 0.75f * y );
			return _factor * 24.0f * y * z;
		}
	}
}
