/*
 * Holds one console session's output and metadata. Write appends text under one lock to two
 * buffers: a pending buffer, drained by TakePending or cleared by Snapshot, and a history buffer
 * capped near 2 MiB chars, read by ReadTail or Snapshot. Write then notifies dataReceived
 * subscribers. Input and size changes go the other way, to the attached Sink when one is set.
 */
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
		// Lock-free subscribe: combines onto the delegate last read and retries if CompareExchange
		// finds another thread replaced it meanwhile.
		Action<TerminalSession, string> current = dataReceived;
		Action<TerminalSession, string> seen;
		do
		{
			seen = current;
			Action<TerminalSession, string> combined = (Action<TerminalSession, string>)Delegate.Combine(seen, value);
			current = Interlocked.CompareExchange(ref dataReceived, combined, seen);
		}
		while ((object)current != seen);
	}

	public void RemoveDataReceived(Action<TerminalSession, string> value)
	{
		// Same retry loop as AddDataReceived, removing instead of combining.
		Action<TerminalSession, string> current = dataReceived;
		Action<TerminalSession, string> seen;
		do
		{
			seen = current;
			Action<TerminalSession, string> remaining = (Action<TerminalSession, string>)Delegate.Remove(seen, value);
			current = Interlocked.CompareExchange(ref dataReceived, remaining, seen);
		}
		while ((object)current != seen);
	}

	public int Cols { get; private set; } = 120;

	public int Rows { get; private set; } = 30;

	internal void Write(string text)
	{
		lock (sync)
		{
			pending.Append(text);
			history.Append(text);
			// Trims only once history passes 2621440 chars, then cuts back to the newest
			// MaxHistoryLength, so removals run about once per 512K appended chars; at 2621441
			// chars the oldest 524289 are dropped.
			if (history.Length > 2621440)
			{
				history.Remove(0, history.Length - MaxHistoryLength);
			}
		}
		// Raised after the lock is released, so handlers don't hold up other writers or readers.
		dataReceived?.Invoke(this, text);
	}

	public string ReadTail(int maxChars)
	{
		lock (sync)
		{
			// Newest maxChars chars, or all of history when it is shorter.
			return (history.Length <= maxChars) ? history.ToString() : history.ToString(history.Length - maxChars, maxChars);
		}
	}

	public string TakePending()
	{
		lock (sync)
		{
			if (pending.Length == 0)
			{
				// Null, not an empty string, means nothing new since the last drain.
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
			// Clearing pending keeps TakePending from returning text this snapshot already
			// includes.
			pending.Clear();
			return history.ToString();
		}
	}

	public void ForwardOutput(string input)
	{
		// Does nothing while no Sink is attached.
		Sink?.WriteInput(input);
	}

	public void Resize(int cols, int rows)
	{
		// The size is stored even when no Sink is attached.
		Cols = cols;
		Rows = rows;
		Sink?.ResizeConsole(cols, rows);
	}
}
