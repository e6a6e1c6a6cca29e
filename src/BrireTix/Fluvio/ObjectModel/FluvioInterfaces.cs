using System;
using UnityEngine;

namespace BrireTix.Fluvio.ObjectModel
{
    public interface IResettable
    {
        event ResetDelegate OnResetObject;

        void ResetObject();
    }

    internal interface IFluidBroadPhase : IDisposable, IResettable
    {
        FluidBroadPhaseType broadPhaseType { get; }

        void Initialize(Fluid fluid);

        int  AddProxy(ref Vector3 position);

        void RemoveProxy(int ID);

        void MoveProxy(int ID, ref Vector3 position);

        void Rebalance();

        void SetCapacity(int count);

        void Query(IFluidTreeQueryCallback callback, ref Vector3 position, float radius);

        int  DrawDebug(Camera camera);

        bool isDirty { get; }

        long version { get; }


        void SetDirty();
    }

    public interface IFluidObject
    {
        Fluid fluid { get; set; }
    }

    internal interface IFluidTreeQueryCallback
    {
        bool FluidTreeQueryCallback(int particleProxyID);
    }

    internal interface IFluidSolver : IFluidTreeQueryCallback
    {
        bool enabled { get; set; }

        /// <summary>
        /// Called before any solver steps
        /// </summary>
        void Synchronize();

        /// <summary>
        /// Clear all forces acting on all particles
        /// </summary>
        void ClearForces();

        /// <summary>
        /// Sets the cell space parameters for the solver
        /// </summary>
        void SetCellSpace(Fluid fluid);

        /// <summary>
        /// Start of solver frame simulation
        /// </summary>
        void StartSolverFrame(ref FluvioTimeStep timeStep);

        /// <summary>
        /// Asks the broad phase to find neighbors for the current particle positions
        /// </summary>
        void FindNeighbors();

        /// <summary>
        /// Run through the solver loop
        /// </summary>
        /// <param name="timeStep">struct holding time step parameters</param>
        void Solve(ref FluvioTimeStep timeStep);

        /// <summary>
        /// Integrate velocities for all particles
        /// </summary>
        /// <param name="timeStep">struct holding time step parameters</param>
        /// <param name="gravity">gravity</param>
        void IntegrateVelocities(ref FluvioTimeStep timeStep, ref Vector3 gravity);

        /// <summary>
        /// Apply position constraints for one particle and correct velocity
        /// </summary>
        void ApplyPositionAndVelocityConstraints(ref FluidParticle particle);
    }
}
