using System.Diagnostics;

namespace BrireTix.FluvioInternal
{
	/// <summary>
	/// Times the solver stages while diagnostics are enabled.
	/// </summary>
	public static class FluidProfiler
	{
		public static bool _enableDiagnostics;

		private static readonly Stopwatch m_Stopwatch = Stopwatch.StartNew();

		/// <summary>
		/// Returns the milliseconds since the last call, or 0 while diagnostics are off.
		/// </summary>
		public static double StopwatchTime()
		{
			if ( !_enableDiagnostics )
			{
				return 0.0;
			}

			double time = m_Stopwatch.Elapsed.TotalMilliseconds;
			m_Stopwatch.Restart();
			return time;
		}
	}
}
