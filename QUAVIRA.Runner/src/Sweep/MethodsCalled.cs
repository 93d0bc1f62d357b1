using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Reflection.Emit;

namespace QUAVIRA.Runner.Sweep;

/// <summary>
/// The methods this process has called since the listener began, as the runtime's own method events tell: a method
/// is compiled when it is first called, and the compile names its type (a nested type as <c>Outer+Inner</c>) and its
/// member. A method compiled before the listener began, precompiled (ready to run) or only ever compiled into its
/// caller goes unseen; the project ships no precompiled code.
/// </summary>
public sealed class MethodsCalled : EventListener
{
	/// <summary>The runtime's event source and its JIT keyword, whose events carry the method's names.</summary>
	private const string Runtime = "Microsoft-Windows-DotNETRuntime";
	private const EventKeywords Jit = (EventKeywords)0x10;

	/// <summary>The longest a settle waits for its own event.</summary>
	private static readonly TimeSpan SettleAtMost = TimeSpan.FromSeconds(10);

	/// <summary>Type and member of every method seen compiled. Field initialisers run before the base constructor,
	/// which may already hand over events.</summary>
	private readonly ConcurrentDictionary<(string Type, string Member), bool> _seen = new();

	/// <summary>Whether the run called the type's member since the listener began.</summary>
	public bool Reached(string type, string member) => _seen.ContainsKey((type, member));

	/// <summary>Calls a method made for the purpose and waits until its own event comes in: the events written
	/// before it on this thread have then been taken in.</summary>
	public void Settle()
	{
		var marker = new DynamicMethod("settle " + Guid.NewGuid().ToString("N"), null, null);
		marker.GetILGenerator().Emit(OpCodes.Ret);
		marker.CreateDelegate<Action>()();
		var waited = Stopwatch.StartNew();
		while (!_seen.Keys.Any(m => m.Member == marker.Name) && waited.Elapsed < SettleAtMost)
			Thread.Sleep(20);
	}

	protected override void OnEventSourceCreated(EventSource source)
	{
		if (source.Name == Runtime)
			EnableEvents(source, EventLevel.Verbose, Jit);
	}

	protected override void OnEventWritten(EventWrittenEventArgs e)
	{
		// MethodLoadVerbose and MethodJittingStarted both carry the names; the other JIT events are passed over.
		if (e.PayloadNames is { } names && names.IndexOf("MethodNamespace") is >= 0 and var type
			&& names.IndexOf("MethodName") is >= 0 and var member)
			_seen[((string)e.Payload![type]!, (string)e.Payload[member]!)] = true;
	}
}
