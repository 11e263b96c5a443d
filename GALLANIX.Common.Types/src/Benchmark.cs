/*
 * Times a named span with a Stopwatch and passes the name and elapsed time to OnStop handlers
 * whenever Stop runs, including when a using block disposes it.
 */
using System;
using System.Diagnostics;

namespace GALLANIX.Common.Types {
	public sealed class Benchmark : IDisposable {
		private readonly string _name;
		private readonly Stopwatch _timer = new Stopwatch();

		public Benchmark(string name) {
			_name = name;
		}

		public string Name { get { return _name; } }

		public event Action<string, TimeSpan> OnStop;

		public void Start() {
			_timer.Start();
		}

		public void Stop() {
			_timer.Stop();
			// The local copy keeps a concurrent unsubscribe from nulling the delegate between the
			// check and the call.
			var onStop = OnStop;
			if (onStop != null) onStop(Name, ElapsedTime);
		}

		/// <summary>
		/// The Stopwatch is never reset, so calling Start after Stop keeps adding to the same
		/// total.
		/// </summary>
		public TimeSpan ElapsedTime { get { return _timer.Elapsed; } }

		void IDisposable.Dispose() {
			Stop();
		}

		public Benchmark StartNew(string name, Action<string, TimeSpan> onStop) {
			var benchmark = new Benchmark(name);
			benchmark.OnStop += onStop;
			benchmark.Start();
			return benchmark;
		}
	}
}
