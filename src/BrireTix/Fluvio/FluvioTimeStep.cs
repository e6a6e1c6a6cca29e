/*
 * Bundles a step length and an iteration count into immutable precomputed products and
 * reciprocals, so step math can multiply instead of divide.
 */
namespace BrireTix.Fluvio
{
    public struct FluvioTimeStep
    {
        #region Fields
        public readonly float iter;
        public readonly float inv_iter;
        public readonly float dt;
        public readonly float dt_iter;
        public readonly float dt2;
        public readonly float dt2_iter;
        public readonly float inv_dt;
        public readonly float inv_dt_iter;
        #endregion fields

        #region Constructor
        public FluvioTimeStep(float deltaTime, float iterations)
        {
            iter = iterations; inv_iter = 1f / iterations;
            dt = deltaTime; dt_iter = deltaTime * inv_iter;
            dt2 = deltaTime * deltaTime; dt2_iter = dt2 * inv_iter;
            // A zero deltaTime gives 0 here rather than infinity; for example, deltaTime 0.02 and
            // 4 iterations give dt_iter 0.005, inv_dt 50 and inv_dt_iter 12.5.
            inv_dt = deltaTime == 0f ? 0f : 1f / deltaTime; inv_dt_iter = inv_dt * inv_iter;
        }
        #endregion constructor
    }
}
