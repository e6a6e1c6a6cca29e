/*
 * Callback signatures for count changes from old to new, object resets, solver time steps and
 * particle counts emitted by a fluid emitter.
 */
using BrireTix.Fluvio.Emitters;

namespace BrireTix.Fluvio.ObjectModel
{
    public delegate void AllocationDelegate(int oldCount, int newCount);

    public delegate void ResetDelegate(IResettable obj);

    public delegate void SolverDelegate(FluvioTimeStep timeStep);

    public delegate void FluidEmissionCallback(FluidEmitter emitter, int count);
}
