/*
 * Coordinates single-instance startup on Windows. A named mutex marks the process that created it
 * as primary, and a named auto-reset event lets later processes wake that primary. Listen runs the
 * restore callback on the thread pool each time the event is set.
 */
namespace ObroZo.Core
{
	using System;
	using System.Runtime.Versioning;
	using System.Threading;

	[SupportedOSPlatform("windows")]
	public sealed class InstanceSignal : IDisposable
	{
		private readonly EventWaitHandle activation;
		private readonly Mutex lifetime;
		private RegisteredWaitHandle? listener;
		public bool IsPrimary { get; }
		public InstanceSignal(string name = @"Local\ObroZo.Windows")
		{
			activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Activate");
			try { lifetime = new Mutex(false, name, out var created); IsPrimary = created; }
			catch { activation.Dispose(); throw; }
		}

		public void NotifyPrimary() { activation.Set(); }

		public void Listen(Action restore)
		{
			if (!IsPrimary || listener is not null) throw new InvalidOperationException("Only the primary instance can listen once");
			listener = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) => restore(), null, Timeout.Infinite, false);
		}

		public void Dispose()
		{
			listener?.Unregister(null);
			activation.Dispose();
			lifetime.Dispose();
		}
	}
}
