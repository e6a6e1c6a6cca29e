/*
 * Evaluates the Viscosity kernel, its gradient and its Laplacian for an offset vector; the solver
 * calls only the Laplacian, to scale velocity differences between neighbors. Each method returns
 * zero past the kernel size and floors the squared distance at the base class's minimum, which
 * keeps the terms that divide by length finite.
 */
using UnityEngine;

using BrireTix.Fluvio.ObjectModel;

namespace BrireTix.Fluvio.Solvers
{
	/// <summary>
	/// Implementation of the Viscosity kernel for SPH calculations.
	/// </summary>
	internal sealed class ViscosityKernel : SmoothingKernel
	{
		public ViscosityKernel()
		{
		}

		public ViscosityKernel( float kernelSize ) : base( kernelSize )
		{
		}

		protected override void CalculateFactor()
		{
			// Only the cube of the kernel size is used here, unlike the other two kernels.
			_factor = 15.0f / ( 2.0f * Mathf.PI * _kernelSize3 );
		}

		public override float Calculate( ref Vector3 distance )
		{
			float lengthSq = distance.sqrMagnitude;

			if ( lengthSq > _kernelSizeSq )
			{
				return 0f;
			}

			if ( lengthSq < _minKernelSize )
			{
				lengthSq = _minKernelSize;
			}

			float length = Mathf.Sqrt( lengthSq );
			float temp = length * length * length;
			return _factor * ( ( -temp / ( 2.0f * _kernelSize3 ) ) + ( lengthSq / _kernelSizeSq ) +
				( _kernelSize / ( 2.0f * length ) ) - 1.0f );
		}

		public override Vector3 CalculateGradient( ref Vector3 distance )
		{
			float lengthSq = distance.sqrMagnitude;

			if ( lengthSq > _kernelSizeSq )
			{
				return Vector3.zero;
			}

			if ( lengthSq < _minKernelSize )
			{
				lengthSq = _minKernelSize;
			}

			float length = Mathf.Sqrt( lengthSq );
			float temp = length * length * length;
			float gradient = _factor * ( ( -3.0f * length / ( 2.0f * _kernelSize3 ) ) +
				( 2.0f / _kernelSizeSq ) - ( _kernelSize / ( 2.0f * temp ) ) );

			return new Vector3(
				distance.x * gradient,
				distance.y * gradient,
				distance.z * gradient );
		}

		public override float CalculateLaplacian( ref Vector3 distance )
		{
			float lengthSq = distance.sqrMagnitude;
			if ( lengthSq > _kernelSizeSq )
			{
				return 0f;
			}

			if ( lengthSq < _minKernelSize )
			{
				lengthSq = _minKernelSize;
			}

			float length = Mathf.Sqrt( lengthSq );
			// Falls linearly to zero at the kernel size; with size 1 and distance 0.5 it gives
			// factor times 3, about 7.16.
			return _factor * ( 6.0f / _kernelSize3 ) * ( _kernelSize - length );
		}
	}
}
