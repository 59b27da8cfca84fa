using System.Diagnostics;

namespace nsQPF{
	/// <summary>
	/// Reads the high-resolution performance counter; Stopwatch's timestamp is that counter.
	/// </summary>
	public class clsQPF{
		public double GetMilliTime(){
			return((double)Stopwatch.GetTimestamp()*1000/Stopwatch.Frequency);
		}
	}
}
