using System;
using System.Text;
using System.Threading;
using Assets;

namespace Copilot;

internal sealed class TerminalSession
{
	private const int MaxHistoryLength = 2097152;

	private readonly object sync = new object();

	private readonly StringBuilder pending = new StringBuilder();

	private readonly StringBuilder history = new StringBuilder();

	internal PseudoConsoleProcess Sink;

	private readonly int id;

	private readonly SessionKind kind;

	private string title = UiText.Bp();

	private readonly string folder = UiText.Bp();

	private readonly string modelId;

	private readonly int context;

	private bool exited;

	private int exitCode;

	private readonly DateTime started = DateTime.Now;

	private Action<TerminalSession, string> dataReceived;

	public int Id
	{
		get
		{
			return id;
		}
		init
		{
			id = value;
		}
	}

	public SessionKind Kind
	{
		get
		{
			return kind;
		}
		init
		{
			kind = value;
		}
	}

	public string Title
	{
		get
		{
			return title;
		}
		set
		{
			title = value;
		}
	}

	public string Folder
	{
		get
		{
			return folder;
		}
		init
		{
			folder = value;
		}
	}

	public string ModelId
	{
		get
		{
			return modelId;
		}
		init
		{
			modelId = value;
		}
	}

	public int Context
	{
		get
		{
			return context;
		}
		init
		{
			context = value;
		}
	}

	public bool Exited
	{
		get
		{
			return exited;
		}
		internal set
		{
			exited = value;
		}
	}

	public int ExitCode
	{
		get
		{
			return exitCode;
		}
		internal set
		{
			exitCode = value;
		}
	}

	public DateTime Started => started;

	public void AddDataReceived(Action<TerminalSession, string> value)
	{
		Action<TerminalSession, string> action = dataReceived;
		Action<TerminalSession, string> action2;
		// The add is lock-free. If another thread swapped the delegate between the read and the
		// exchange, it retries on the newer value.
		do
		{
			action2 = action;
			Action<TerminalSession, string> value2 = (Action<TerminalSession, string>)Delegate.Combine(action2, value);
			action = Interlocked.CompareExchange(ref dataReceived, value2, action2);
		}
		while ((object)action != action2);
	}

	public void RemoveDataReceived(Action<TerminalSession, string> value)
	{
		Action<TerminalSession, string> action = dataReceived;
		Action<TerminalSession, string> action2;
		do
		{
			action2 = action;
			Action<TerminalSession, string> value2 = (Action<TerminalSession, string>)Delegate.Remove(action2, value);
			action = Interlocked.CompareExchange(ref dataReceived, value2, action2);
		}
		while ((object)action != action2);
	}

	public int Cols { get; private set; } = 120;

	public int Rows { get; private set; } = 30;

	internal void Write(string r)
	{
		lock (sync)
		{
			pending.Append(r);
			history.Append(r);
			// History is trimmed only once it passes 2621440 characters, and then back to
			// MaxHistoryLength (2097152). Each trim drops at least 524288 characters, so large
			// removals do not happen on every write.
			if (history.Length > 2621440)
			{
				history.Remove(0, history.Length - MaxHistoryLength);
			}
		}
		// Subscribers run outside the lock, so a handler never holds sync while it runs.
		dataReceived?.Invoke(this, r);
	}

	public string ReadTail(int r)
	{
		lock (sync)
		{
			return (history.Length <= r) ? history.ToString() : history.ToString(history.Length - r, r);
		}
	}

	public string TakePending()
	{
		lock (sync)
		{
			if (pending.Length == 0)
			{
				// Returns null rather than an empty string when nothing is pending.
				return null;
			}
			string result = pending.ToString();
			pending.Clear();
			return result;
		}
	}

	public string Snapshot()
	{
		lock (sync)
		{
			// Clearing pending here keeps TakePending from returning text already included in this
			// snapshot.
			pending.Clear();
			return history.ToString();
		}
	}

	public void ForwardOutput(string r)
	{
		Sink?.WriteInput(r);
	}

	public void Resize(int r, int s)
	{
		// The size is stored even when Sink is null.
		Cols = r;
		Rows = s;
		Sink?.ResizeConsole(r, s);
	}
}
