/*
 * Implements IStopwatch by forwarding every call to one Stopwatch created per instance.
 */
namespace Xamarin.InsightsCore
{
	using System.Diagnostics;

	internal class PlatformStopWatch : IStopwatch
	{
		readonly Stopwatch stopwatch;

		public PlatformStopWatch()
		{
			this.stopwatch = new Stopwatch();
		}

		public void Start()
		{
			this.stopwatch.Start();
		}

		public void Stop()
		{
			this.stopwatch.Stop();
		}

		public void Restart()
		{
			// Zeroes the elapsed time and starts timing again in one step.
			this.stopwatch.Restart();
		}

		public long ElapsedMilliseconds
		{
			get
			{
				return this.stopwatch.ElapsedMilliseconds;
			}
		}
	}
}
