/*
 * Enumerations for comparison results, fluid broad-phase kinds and axis combinations.
 */
namespace BrireTix.Fluvio
{
    /// <summary>
    /// Values mirror the sign convention of CompareTo.
    /// </summary>
    public enum ResolutionComparison
    {
        Greater = 1,
        LessThan = -1,
        Equal = 0
    }

    public enum FluidBroadPhaseType
    {
        None,
        IndexGrid
    }

    public enum FluidAxes
    {
        XYZ,
        XY,
        XZ,
        YZ
    }
}
