using UnityEngine;

using BrireTix.Fluvio.Emitters;

namespace BrireTix.Fluvio
{
	/// <summary>
	/// One slot of a Fluid's particle pool. The velocity is held per solver step, not per second.
	/// </summary>
	public struct FluidParticle
	{
		internal Vector3 _position;
		internal Vector3 _velocity;
		internal Vector3 _force;
		internal bool _enabled;
		internal int _proxyID;
		internal int[] _neighbors;
		internal long _lastQuery;
		internal float _mass;
		internal float _invMass;
		internal float _density;
		internal float _pressure;
		internal bool _timed;
		internal float _particleLife;
		internal float _startLife;
		internal bool _firstFrame;
		internal int _renderFrame;
		internal FluidEmitter _emitter;
		internal Fluid _fluid;

		/// <summary>
		/// Adds a force that acts on the particle in the current solver iteration.
		/// </summary>
		public void AddForce( Vector3 force )
		{
			_force += force;
		}

		/// <summary>
		/// Moves the particle's broad-phase proxy to its current position.
		/// </summary>
		internal void SynchronizeProxy()
		{
			if ( _enabled && _fluid && _fluid._broadPhase != null )
			{
				_fluid._broadPhase.MoveProxy( _proxyID, ref _position );
			}
		}

		public bool enabled { get { return _enabled; } }

		public Vector3 position { get { return _position; } }

		public Vector3 velocity { get { return _velocity; } }

		public float density { get { return _density; } }

		public FluidEmitter emitter { get { return _emitter; } }

		public float smoothingDistance { get { return _fluid ? _fluid.smoothingDistance : 0f; } }
	}
}
