using UnityEngine;

using BrireTix.Fluvio.ObjectModel;

namespace BrireTix.Fluvio.Solvers
{
	/// <summary>
	/// Base class for smoothing kernel functions.
	/// Used to calculate smoothing factors when FluiD is detecting particle neighbors.
	/// </summary>
	internal abstract class SmoothingKernel
	{
		protected float _factor;
		protected float _kernelSize;
		protected float _minKernelSize;
		protected float _kernelSizeSq;
		protected float _kernelSize3;
		protected float _kernelSize6;
		protected float _kernelSize9;

		protected abstract void CalculateFactor();

		public abstract float Calculate( ref Vector3 distance );
		public abstract Vector3 CalculateGradient( ref Vector3 distance );
		public abstract float CalculateLaplacian( ref Vector3 distance );

		public SmoothingKernel() : this( 1.0f )
		{
		}

		public SmoothingKernel( float kernelSize )
		{
			Initialize( kernelSize );
		}

		/// <summary>
		/// Call this when you need to change the kernel size.
		/// </summary>
		public void Initialize( float kernelSize )
		{
			_kernelSize = kernelSize;
			_minKernelSize = 0.00001f;
			_kernelSizeSq = _kernelSize * _kernelSize;
			_kernelSize3 = _kernelSize * _kernelSize * _kernelSize;
			_kernelSize6 = _kernelSize * _kernelSize * _kernelSize *
				_kernelSize * _kernelSize * _kernelSize;
			_kernelSize9 = _kernelSize * _kernelSize * _kernelSize *
				_kernelSize * _kernelSize * _kernelSize *
				_kernelSize * _kernelSize * _kernelSize;

			CalculateFactor();
		}
	}
}
