/*
 * Runs coding-agent tasks: each CodeTask owns one agent process (a JsonProcessHost started in the
 * project folder), and the agent's messages become JSON cards in task.Items that listeners receive
 * as batched updates. A turn goes from RunTurnAsync to a project snapshot, an agent start or reuse
 * and the prompt. OnMessage then dispatches stream, assistant, tool-result and permission messages
 * until a result message or process exit calls FinishTurn, which closes the turn card and hands
 * off to FinishTurnAsync for diffs and a model summary. Per-task state is guarded by lock(task)
 * and the list by lock(tasks), with listeners invoked outside both locks. Each task persists as
 * one JSON file plus per-turn snapshots under Dir, reloaded by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Code;
using Syrinix.Services.Gateway;
using UiText = global::Assets.UiText;

namespace Copilot;

/// <summary>One Code task = one agent session: the agent process runs in the project folder,
/// its messages become task cards, permission requests become approval cards, and every
/// turn is snapshotted so its file changes can be shown and restored.</summary>
internal sealed class CodeTaskManager : IDisposable
{
	const string AgentInstructions = "The user started this task from ZENBELIA's Code section and may be following it from their phone, away from the PC. Keep your messages short and clear. Don't start the app or a development server yourself unless asked: the user tries the result with ZENBELIA's Preview (web pages) and Run (desktop apps) buttons. When you finish, end with a short summary: what you built or changed, and how to try it (the exact command, or the page to open).";

	/// <summary>
	/// Compact output for the per-task JSON file that SaveTask writes.
	/// </summary>
	static readonly JsonSerializerOptions TasksWrite = new() { WriteIndented = false };

	/// <summary>Modes a task accepts.</summary>
	public static readonly string[] validModes = [UiText.rj(), UiText.UJ(), UiText.Uk()];

	/// <summary>Tools that write files — auto-approved only inside the project.</summary>
	static readonly HashSet<string> writeTools = [UiText.aRo(), UiText.aRq(), UiText.aRr(), UiText.aRs()];

	/// <summary>
	/// Response format passed to ChatBody in SummarizeTurnAsync, so that the streamed reply can be
	/// read back with JsonNode.Parse as a JSON object.
	/// </summary>
	static readonly JsonObject responseFormat = new()
	{
		[UiText.cv()] = UiText.adt(),
		[UiText.adt()] = new JsonObject
		{
			[UiText.tg()] = UiText.aSf(),
			[UiText.adu()] = true,
			[UiText.adV()] = JsonNode.Parse(UiText.aSG())
		}
	};

	/// <summary>
	/// Root of the persisted state: one subfolder per task id, holding the task file and its
	/// snapshot files.
	/// </summary>
	public static string Dir => Path.Combine(AppPaths.DataDir, UiText.aqz());

	/// <summary>
	/// When non-null, RunTurnAsync skips the engine readiness check and StartAgentAsync uses this
	/// value instead of waiting on apiHost for a code.
	/// </summary>
	public static string? MockModel { get; }

	readonly SettingsService settings;
	readonly EngineHost engine;
	readonly ApiHost apiHost;
	readonly AgentSessionManager sessions;
	readonly EngineClient client;
	/// <summary>
	/// Guarded by lock(tasks); every public reader gets a copy, so callers never iterate the live
	/// list.
	/// </summary>
	readonly List<CodeTask> tasks = [];
	/// <summary>
	/// Fires SweepIdle every 60 seconds, first 60 seconds after construction.
	/// </summary>
	readonly System.Threading.Timer sweepTimer;

	/// <summary>
	/// Receives (task, update) objects built by Flush: changed cards, appended text and the task
	/// summary.
	/// </summary>
	Action<CodeTask, JsonObject>? taskChanged;
	/// <summary>
	/// Raised whenever the task list or a task's list-level fields may have changed; it carries no
	/// payload, so listeners re-read Tasks.
	/// </summary>
	Action? listChanged;
	/// <summary>
	/// Receives (task, kind, text, request id) for permission and question requests and for
	/// end-of-turn messages; the id is null for the latter.
	/// </summary>
	Action<CodeTask, string, string, string?>? runMessage;

	/// <summary>
	/// Each overload pair adds or removes a handler on one of the three delegate fields through the
	/// shared lock-free Subscribe.
	/// </summary>
	public void AddActivityHandler(Action<CodeTask, JsonObject> handler) => Subscribe(ref taskChanged, handler, true);
	public void RemoveActivityHandler(Action<CodeTask, JsonObject> handler) => Subscribe(ref taskChanged, handler, false);
	public void AddActivityHandler(Action handler) => Subscribe(ref listChanged, handler, true);
	public void RemoveActivityHandler(Action handler) => Subscribe(ref listChanged, handler, false);
	public void AddActivityHandler(Action<CodeTask, string, string, string?> handler) => Subscribe(ref runMessage, handler, true);
	public void RemoveActivityHandler(Action<CodeTask, string, string, string?> handler) => Subscribe(ref runMessage, handler, false);

	/// <summary>
	/// Lock-free add or remove: builds the combined delegate from the value last seen and publishes
	/// it only if the field still holds that value, retrying when another thread changed it in
	/// between, so concurrent subscriptions are never lost.
	/// </summary>
	static void Subscribe<T>(ref T? field, T handler, bool add) where T : Delegate
	{
		var current = field;
		T? seen;
		do
		{
			seen = current;
			var next = (T?)(add ? Delegate.Combine(seen, handler) : Delegate.Remove(seen, handler));
			// CompareExchange returns the value that was in the field; if it is not the one the
			// combination was built from, the loop rebuilds from the newer value.
			current = Interlocked.CompareExchange(ref field, next, seen);
		}
		while (!ReferenceEquals(current, seen));
	}

	public CodeTaskManager(SettingsService settings, EngineHost engine, ApiHost apiHost, AgentSessionManager sessions,
		EngineClient client)
	{
		this.settings = settings;
		this.engine = engine;
		this.apiHost = apiHost;
		this.sessions = sessions;
		this.client = client;
		// Restore runs before the sweep timer exists, so it fills the list without taking
		// lock(tasks).
		Restore();
		sweepTimer = new System.Threading.Timer(OnSweep, null, 60_000, 60_000);
	}

	/// <summary>
	/// Returns a sorted copy, most recently updated first.
	/// </summary>
	public IReadOnlyList<CodeTask> Tasks { get { lock (tasks) return tasks.OrderByDescending(t => t.Updated).ToList(); } }

	public CodeTask? FindTaskById(string id) { lock (tasks) return tasks.FirstOrDefault(t => t.Id == id); }

	/// <summary>
	/// A blank setting falls back to a fixed folder under the user profile; a set value is trimmed.
	/// </summary>
	public string ProjectsRoot
		=> !string.IsNullOrWhiteSpace(settings.Value.CodeProjectsRoot)
			? settings.Value.CodeProjectsRoot.Trim()
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), UiText.aRA());

	/// <summary>Opaque project id = hex(sha256(normalized absolute path))[..12].</summary>
	public static string ComputeProjectKey(string path)
		=> Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
			Path.GetFullPath(path).TrimEnd('\\').ToLowerInvariant())))[..12].ToLowerInvariant();

	/// <summary>Settings projects, then the Code folder, then one GetDirectories on
	/// ProjectsRoot (newest first), minus anything missing, blocked or already listed.</summary>
	public IReadOnlyList<FileEntry> ListProjects()
	{
		// Order matters: settings projects, then the Code folder, then scanned folders, and the
		// first entry for a path wins, so a settings project also found by the scan keeps scanned
		// = false.
		var list = new List<FileEntry>();
		foreach (var path in settings.Value.CodeProjects)
			Add(path, false);
		Add(settings.Value.CodeFolder, false);
		try
		{
			// Scanned folders are ordered by last write time, newest first.
			if (Directory.Exists(ProjectsRoot))
				foreach (var dir in Directory.GetDirectories(ProjectsRoot).OrderByDescending(Directory.GetLastWriteTimeUtc))
					Add(dir, true);
		}
		catch { }  // unreadable projects folder — settings projects still show
		// Missing, blocked or duplicate paths are dropped silently, as are paths that make
		// GetFullPath throw.
		return list;

		void Add(string? path, bool scanned)
		{
			if (string.IsNullOrWhiteSpace(path))
				return;
			try
			{
				// Trailing backslashes are trimmed so that "C:\a\" and "C:\a" compare equal and
				// hash to the same key.
				var full = Path.GetFullPath(path).TrimEnd('\\');
				if (!Directory.Exists(full) || Blocked(full))
					return;
				// Duplicates are detected case-insensitively, matching the lowercasing in
				// ComputeProjectKey.
				if (list.Any(p => string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase)))
					return;
				list.Add(new FileEntry(ComputeProjectKey(full), Path.GetFileName(full), full, scanned));
			}
			catch { }
		}
	}

	/// <summary>Never an agent's cwd: drives, profile root, Windows, Program Files,
	/// desktop, documents.</summary>
	static bool Blocked(string full)
	{
		// Blocked compares exact paths only: a folder inside the profile or the Documents folder
		// is still allowed; only those folders themselves are refused.
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
		// Drive roots: for "D:\" the caller has already trimmed it to "D:", and GetPathRoot gives
		// "D:\" which trims to "D:", so the two match.
		if (Path.GetPathRoot(full)?.TrimEnd('\\').Equals(full, StringComparison.OrdinalIgnoreCase) == true)
			return true;
		foreach (var blocked in new[] { home,
			Environment.GetFolderPath(Environment.SpecialFolder.Windows),
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
			Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
			Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) })
			if (blocked.Length > 0 && string.Equals(blocked.TrimEnd('\\'), full, StringComparison.OrdinalIgnoreCase))
				return true;
		return false;
	}

	/// <summary>
	/// Rescans the projects on every call, so an id resolves only while its folder still exists and
	/// is not blocked.
	/// </summary>
	public FileEntry? FindProjectById(string id)
		=> ListProjects().FirstOrDefault(p => p.Id == id);

	/// <summary>Creates an empty folder under ProjectsRoot named by the user — not
	/// persisted: the next ListProjects() call picks it up by scanning ProjectsRoot.</summary>
	public FileEntry CreateProject(string? name)
	{
		// Every invalid file-name character becomes '-', then spaces, dots and dashes are trimmed
		// from both ends; for example "my/app." becomes "my-app". A null name goes through the
		// same path with a fixed default.
		var clean = new string((name ?? UiText.Bp()).Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim(' ', '.', '-');
		// A name made only of trimmed characters, such as "...", ends up empty and is refused.
		if (clean.Length == 0)
			throw new InvalidDataException(UiText.aRa());
		// Names are cut to 60 characters and trimmed again, so the cut never leaves a trailing
		// space.
		if (clean.Length > 60)
			clean = clean[..60].Trim();
		Directory.CreateDirectory(ProjectsRoot);
		var path = Path.Combine(ProjectsRoot, clean);
		// An existing folder is an error rather than being adopted, so two tasks cannot
		// unknowingly share a freshly created project.
		if (Directory.Exists(path))
			throw new InvalidOperationException(UiText.aRB() + clean + UiText.aRb());
		Directory.CreateDirectory(path);
		return new FileEntry(ComputeProjectKey(path), clean, path, true);
	}

	/// <summary>
	/// Loads every task folder under Dir that has a task file; unreadable or id-less files are
	/// skipped, and the whole load is abandoned quietly if Dir cannot be listed.
	/// </summary>
	void Restore()
	{
		try
		{
			if (!Directory.Exists(Dir))
				return;
			foreach (var dir in Directory.GetDirectories(Dir))
			{
				var path = Path.Combine(dir, UiText.aRC());
				if (!File.Exists(path))
					continue;
				try
				{
					var task = JsonSerializer.Deserialize<CodeTask>(File.ReadAllText(path));
					if (task == null || task.Id.Length == 0)
						continue;
					// A task saved while busy had its agent lost when the app closed, so its state
					// is reset to the value Dispose also uses for busy tasks.
					if (task.Busy)  // the app exited mid-turn
					{
						task.State = UiText.Sg();
						foreach (var card in task.Items)
						{
							var kind = (string?)card[UiText.FX()];
							// Open approval and question cards of that task are marked with the
							// same value FinishTurn gives to expired requests.
							if ((kind == UiText.rj() || kind == UiText.Tz()) && (string?)card[UiText.tC()] == UiText.lu())
							{
								card[UiText.tC()] = UiText.Oi();
								continue;
							}
							// Tool cards still in their running state are set to the cancelled
							// value that FinishTurn uses.
							if ((string?)card[UiText.FX()] == UiText.Kd() && (string?)card[UiText.tC()] == UiText.lU())
								card[UiText.tC()] = UiText.bq();
						}
						// The changes made here stay in memory until the next save of this task.
						AddItem(task, UiText.TZ(), new JsonObject { [UiText.gz()] = UiText.aRc() });
					}
					tasks.Add(task);
				}
				catch { /* one bad task file doesn't kill the rest */ }
			}
		}
		catch { }
	}

	/// <summary>
	/// Writes the task file atomically under the task's folder; any failure is swallowed, so a
	/// failed save only surfaces as stale data after a restart.
	/// </summary>
	void SaveTask(CodeTask task)
	{
		// stopRequested is set by RemoveTask; it is checked again under the lock because
		// RemoveTask deletes the folder while holding the same lock.
		if (task.stopRequested)
			return;
		try
		{
			lock (task)
			{
				if (task.stopRequested)
					return;  // a deleted task must not be written back
				var json = JsonSerializer.Serialize(task, TasksWrite);
				var dir = Path.Combine(Dir, task.Id);
				Directory.CreateDirectory(dir);
				AppPaths.WriteAtomic(Path.Combine(dir, UiText.aRC()), json);
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Coalesces saves: the completed flag marks a save as pending, so any number of calls within
	/// two seconds produce one SaveTask.
	/// </summary>
	void ScheduleSave(CodeTask task)
	{
		lock (task)
		{
			if (task.completed)
				return;
			task.completed = true;
		}
		_ = Task.Delay(2000).ContinueWith(_ =>
		{
			// The flag is cleared before saving, so a change made during the write schedules
			// another save.
			lock (task)
				task.completed = false;
			SaveTask(task);
		});
	}

	/// <summary>One persisted card: sequence, kind and turn first, then the given fields.</summary>
	static JsonObject AddItem(CodeTask task, string kind, JsonObject? fields = null)
	{
		// The card's sequence field equals its index in task.Items; code elsewhere casts that
		// field straight back to an index. Callers hold lock(task), except Restore, which runs
		// before any other thread can see the task.
		var card = new JsonObject { [UiText.hQ()] = task.Items.Count, [UiText.FX()] = kind, [UiText.Ty()] = task.Turn };
		if (fields != null)
			foreach (var (key, value) in fields.ToList())
			{
				// Each value is detached from its source object first, because a JsonNode can
				// belong to only one parent.
				fields.Remove(key);
				card[key] = value;
			}
		task.Items.Add(card);
		// A new card is queued whole for the next Flush.
		task.activeTurnIds.Add(task.Items.Count - 1);
		task.Updated = DateTime.Now;
		return card;
	}

	/// <summary>
	/// Queues the whole card for the next Flush and drops any buffered text delta, because the full
	/// card already carries that text.
	/// </summary>
	void MarkChanged(CodeTask task, int index)
	{
		task.activeTurnIds.Add(index);
		task.turnBuffers.Remove(index);
	}

	/// <summary>Batches card changes: one update per 80ms window.</summary>
	void ScheduleFlush(CodeTask task)
	{
		// cancelRequested here means "a flush is already scheduled"; later calls in the same 80 ms
		// window return at once.
		if (task.cancelRequested)
			return;
		task.cancelRequested = true;
		_ = Task.Delay(80).ContinueWith(_ => Flush(task));
	}

	/// <summary>
	/// Builds one update under the lock and invokes taskChanged outside it, so handlers never run
	/// while the task is locked.
	/// </summary>
	void Flush(CodeTask task)
	{
		JsonObject update;
		lock (task)
		{
			// Cleared first, so a change that arrives after this point schedules a new flush
			// instead of being lost.
			task.cancelRequested = false;
			// The finishing flag forces an update that only carries the task summary, even when no
			// card changed.
			if (task.activeTurnIds.Count == 0 && task.turnBuffers.Count == 0 && !task.finishing)
				return;
			update = new JsonObject { [UiText.anI()] = task.Id };
			// Whole cards are sent as deep clones in index order, so handlers cannot mutate or
			// race with the live items.
			if (task.activeTurnIds.Count > 0)
				update[UiText.aMh()] = new JsonArray(task.activeTurnIds.OrderBy(i => i)
					.Where(i => i < task.Items.Count)
					.Select(i => task.Items[i].DeepClone()).ToArray());
			// Cards that only received streamed text are sent as (sequence, appended text) pairs;
			// a card that is also sent whole is skipped, so its text does not arrive twice.
			var appended = task.turnBuffers.Where(p => !task.activeTurnIds.Contains(p.Key))
				.Select(p => (JsonNode)new JsonObject { [UiText.hQ()] = p.Key, [UiText.BnC()] = p.Value.ToString() }).ToArray();
			if (appended.Length != 0)
				update[UiText.abw()] = new JsonArray(appended);
			task.activeTurnIds.Clear();
			task.turnBuffers.Clear();
			task.finishing = false;
			update[UiText.qp()] = SerializeTask(task);
		}
		taskChanged?.Invoke(task, update);
	}

	/// <summary>
	/// Marks the summary as changed so the next Flush sends it, and optionally tells list listeners
	/// straight away.
	/// </summary>
	void Touch(CodeTask task, bool notifyList = false)
	{
		lock (task)
			task.finishing = true;
		ScheduleFlush(task);
		if (notifyList)
			listChanged?.Invoke();
	}

	/// <summary>
	/// List-level view of a task without its cards; the project is exposed through its hashed key,
	/// not its path.
	/// </summary>
	public static JsonObject SerializeTask(CodeTask task) => new()
	{
		[UiText.Ed()] = task.Id,
		[UiText.bv()] = task.Title,
		[UiText.anJ()] = task.ProjectName,
		[UiText.aRD()] = ComputeProjectKey(task.Project),
		[UiText.tC()] = task.State,
		[UiText.aRd()] = task.Mode,
		[UiText.aNq()] = Iso(task.Updated),
		[UiText.aNx()] = Iso(task.Created),
		[UiText.Ty()] = task.Turn,
		[UiText.JK()] = task.Pending,
		[UiText.anu()] = task.Device,
		[UiText.bo()] = task.Error,
		[UiText.aFK()] = task.Total?.DeepClone(),
		[UiText.Yq()] = new JsonObject
		{
			[UiText.aau()] = task.Requests,
			[UiText.aFk()] = task.OutTokens,
			[UiText.tx()] = Math.Round(task.Seconds)
		},
		[UiText.acP()] = task.Model
	};

	/// <summary>
	/// Adds the full path and deep clones of all cards, taken under the lock so the card list is
	/// consistent.
	/// </summary>
	public JsonObject SerializeTaskDetails(CodeTask task)
	{
		lock (task)
		{
			var json = SerializeTask(task);
			json[UiText.Ud()] = task.Project;
			json[UiText.BQ()] = new JsonArray(task.Items.Select(i => i.DeepClone()).ToArray());
			return json;
		}
	}

	static string Iso(DateTime time)
		=> time.ToUniversalTime().ToString(UiText.aNh(), CultureInfo.InvariantCulture);

	/// <summary>
	/// Snapshot file name: prefix, turn number, fixed suffix. The UiText.arV() prefix holds the
	/// state at a turn's start and UiText.arv() its end, so turn 3 has one file of each.
	/// </summary>
	static string SnapshotFile(string dir, string prefix, int turn)
		=> Path.Combine(dir, prefix + turn + UiText.aEj());

	public async Task<CodeTask> StartTaskAsync(string project, string prompt, string mode, string device)
	{
		// The task is listed before its first turn starts, so the UI shows it while the snapshot
		// and agent start run.
		var task = new CodeTask
		{
			Id = Guid.NewGuid().ToString(UiText.acg())[..16],
			Project = Path.GetFullPath(project).TrimEnd('\\'),
			Mode = validModes.Contains(mode) ? mode : UiText.rj(),
			SessionId = Guid.NewGuid().ToString(),
			Title = ChatRunner.FallbackTitle(prompt),
			Device = device,
			State = UiText.bP()
		};
		lock (tasks)
			tasks.Add(task);
		listChanged?.Invoke();
		try
		{
			// resume = true skips the busy check, since the new task already holds a working
			// state, and leaves out the marker card added for later turns.
			await RunTurnAsync(task, prompt, true);
		}
		catch
		{
			// A first turn that fails before the prompt is sent leaves no task behind; the
			// exception still reaches the caller.
			lock (tasks)
				tasks.Remove(task);
			listChanged?.Invoke();
			throw;
		}
		return task;
	}

	/// <summary>
	/// Validation throws before any state changes. After that the turn counter is raised, the
	/// project snapshotted, the agent started or reused and the prompt sent; the turn ends later
	/// through OnMessage or OnExited.
	/// </summary>
	public async Task RunTurnAsync(CodeTask task, string prompt, bool resume = false)
	{
		prompt = prompt.Trim();
		if (prompt.Length == 0)
			throw new InvalidDataException(UiText.BMD());
		if (!engine.IsReady && MockModel == null)
			throw new InvalidOperationException(engine.IsBusyLoading ? UiText.aNX() : UiText.aNw());
		var exe = AgentSessionManager.ResolveBundledPath() ?? throw new InvalidOperationException(UiText.BnG());
		if (!Directory.Exists(task.Project))
			throw new InvalidOperationException(UiText.Bng());
		int turn;
		lock (task)
		{
			if (task.Busy && !resume)
				throw new InvalidOperationException(UiText.BnH());
			task.Turn++;
			turn = task.Turn;
			task.State = UiText.bP();
			task.Error = null;
			// Index of the first card of this turn; FinishTurn only revisits cards from here on.
			task.retryCount = task.Items.Count;  // first item of this turn
			AddItem(task, UiText.Io(), new JsonObject { [UiText.gz()] = prompt, [UiText.alO()] = Iso(DateTime.Now) });
			// Marker card for a follow-up turn, shown while the snapshot runs and re-kinded once
			// it is done.
			if (!resume)
				AddItem(task, UiText.TZ(), new JsonObject { [UiText.gz()] = UiText.Bnh(), [UiText.aNg()] = true });
			task.Updated = DateTime.Now;
		}
		// The list is notified because the state and Updated time changed.
		Touch(task, true);
		var dir = Path.Combine(Dir, task.Id);
		try
		{
			// walks + hashes the project — off the calling thread
			await Task.Run(() =>
			{
				// The previous turn's end snapshot, or failing that its start, is handed to
				// Snapshots.Take as the earlier snapshot.
				var previous = Snapshots.Read(SnapshotFile(dir, UiText.arv(), turn - 1))
					?? Snapshots.Read(SnapshotFile(dir, UiText.arV(), turn - 1));
				var snapshot = Snapshots.Take(task.Project, previous, CancellationToken.None);
				// The start snapshot of turn N is what GetTurnDiff, GetFileDiff and
				// RestoreSnapshot later use as turn N's baseline.
				Snapshots.Save(snapshot, SnapshotFile(dir, UiText.arV(), turn));
				// The first turn's start is the project before the task: the baseline of the total diff.
				if (turn == 1)
					Snapshots.Save(snapshot, Path.Combine(dir, UiText.aSB()));
			});
		}
		catch (Exception) { }
		// A failed snapshot does not stop the turn, but without a start file this turn shows no
		// changes and cannot be restored.
		lock (task)
		{
			// Every marker card with the flag, whichever turn added it, gets its kind changed and
			// loses the flag, and is queued as a changed card.
			foreach (var item in task.Items.Where(i => i[UiText.aNg()] != null && (string?)i[UiText.FX()] == UiText.TZ()).ToList())
			{
				item[UiText.FX()] = UiText.arM();
				item.Remove(UiText.aNg());
				MarkChanged(task, (int)item[UiText.hQ()]!);
			}
		}
		JsonProcessHost? runner;
		bool needsStart;
		lock (task)
		{
			runner = task.runner;
			// A live agent is reused between turns; a new one starts only when none is attached or
			// the previous process has ended.
			needsStart = runner == null || runner.HasExited;
		}
		if (needsStart)
		{
			try
			{
				runner = await StartAgentAsync(task, exe);
			}
			catch (Exception e)
			{
				// A failed start leaves the turn in the error state, records a visible error card
				// and saves before throwing, so the failure survives a restart.
				lock (task)
				{
					task.State = UiText.bo();
					task.Error = e.Message;
					AddItem(task, UiText.TZ(), new JsonObject { [UiText.gz()] = UiText.BnI() + e.Message, [UiText.Uf()] = UiText.cD() });
				}
				Touch(task, true);
				SaveTask(task);
				throw new InvalidOperationException(UiText.BnI() + e.Message);
			}
		}
		lock (task)
		{
			task.State = UiText.aqx();
			// The stopwatch is read by FinishTurn to add to task.Seconds and to fill the turn
			// card's duration.
			task.elapsedTimer = Stopwatch.StartNew();
			// failed marks a cancelled turn; it is reset so that one cancellation does not affect
			// the next turn.
			task.failed = false;
			task.Model = engine.Model.Name;
		}
		string? note;
		// AgentNote is consumed once: RestoreSnapshot sets it and only the next prompt carries it,
		// placed before the user's text.
		lock (task)
		{
			note = task.AgentNote;
			task.AgentNote = null;
		}
		runner!.SendNotification(note == null ? prompt : note + UiText.Ym() + prompt);
		Touch(task, true);
		// The task file is written within two seconds, so a busy task on disk makes Restore
		// recover it after a crash.
		ScheduleSave(task);
	}

	async Task<JsonProcessHost> StartAgentAsync(CodeTask task, string exe)
	{
		// Waits on apiHost for a code unless MockModel supplies one; the same code goes into the
		// launch environment and the config files.
		var code = MockModel ?? await apiHost.WaitForCodeAsync();
		// When the engine is not ready (only possible with MockModel), a context size of 65536 is
		// passed instead of engine.MaxContext.
		var environment = sessions.BuildLaunchEnvironment(code, engine.Model, engine.IsReady ? engine.MaxContext : 65536);
		// The agent executable's folder is put in front of an existing environment value, joined
		// with a fixed separator.
		environment[UiText.aqA()] = Path.GetDirectoryName(exe) + UiText.BAX() + environment[UiText.aqA()];
		sessions.WriteConfigFiles(code, null);
		var args = new List<string>
		{
			UiText.Bni(), UiText.BnJ(), UiText.Bnj(), UiText.BnK(), UiText.Bnj(), UiText.Bnk(), UiText.BnL(),
			UiText.Bnl(), UiText.BnM(), UiText.Bnm(), AgentSessionManager.McpConfigPath, UiText.BnN(), UiText.Bnn()
		};
		// One mode adds an extra pair of launch arguments.
		if (task.Mode == UiText.UJ())
			args.AddRange([UiText.BnO(), UiText.aRH()]);
		// The same SessionId is used both ways: the first launch creates the session under it, and
		// once HasSession is set, later launches continue it.
		if (task.HasSession)
			args.AddRange([UiText.Bno(), task.SessionId]);
		else
			args.AddRange([UiText.BnP(), task.SessionId]);
		var runner = JsonProcessHost.Start(exe, args, task.Project, environment);
		// Both handlers capture this runner so that OnMessage and OnExited can ignore events from
		// a runner that has since been replaced.
		runner.MessageReceived += message => OnMessage(task, runner, message);
		runner.Exited += exitCode => OnExited(task, runner, exitCode);
		// The runner is stored before the readers start, so the first message already passes
		// OnMessage's task.runner == runner check.
		lock (task)
			task.runner = runner;
		runner.StartReaders();
		// The opening request is sent only after the readers run, so its reply is not missed.
		runner.SendRequest(UiText.BhD(), null);
		return runner;
	}

	/// <summary>
	/// Cancels the running turn: open requests are answered with a refusal that also asks the agent
	/// to stop, then the agent is interrupted, and disposed if it is still busy six seconds later.
	/// </summary>
	public void CancelTask(CodeTask task)
	{
		JsonProcessHost? runner;
		lock (task)
		{
			runner = task.runner;
			if (!task.Busy)
				return;
			// failed makes OnMessage treat the next result message as cancelled and stops OnExited
			// from adding an error card.
			task.failed = true;
			foreach (var (requestId, pending) in task.pendingRequests.ToList())
			{
				runner?.SendCommand(requestId, new JsonObject { [UiText.aRE()] = UiText.TL(), [UiText.acn()] = UiText.aRe(), [UiText.aRF()] = true });
				// The cancelled value used here is the one FinishTurn uses for unfinished tool
				// cards.
				task.Items[pending.Item1][UiText.tC()] = UiText.bq();
				MarkChanged(task, pending.Item1);
			}
			task.pendingRequests.Clear();
		}
		// With no live agent no result message will ever arrive, so the turn is closed here
		// directly.
		if (runner == null || runner.HasExited)
		{
			FinishTurn(task, false, true, null, null);
			return;
		}
		runner.SendRequest(UiText.aRF(), null);
		// an agent that ignores the interrupt is killed after 6s
		_ = Task.Delay(6000).ContinueWith(_ =>
		{
			bool stuck;
			lock (task)
				stuck = task.Busy && task.runner == runner;
			if (stuck)
				runner.Dispose();
		});
		Touch(task);
	}

	/// <summary>
	/// Changes the mode, tells a live agent about it, and immediately approves any pending request
	/// that the new mode would have approved on its own.
	/// </summary>
	public void SetTaskMode(CodeTask task, string mode)
	{
		if (!validModes.Contains(mode))
			throw new InvalidDataException(UiText.aRf());
		JsonProcessHost? runner;
		lock (task)
		{
			// The stored mode is the one AutoApproves reads, so it is set before pending requests
			// are checked again.
			task.Mode = mode;
			runner = task.runner;
		}
		if (runner != null && !runner.HasExited)
			runner.SendRequest(UiText.aRG(), new JsonObject { [UiText.aRd()] = mode == UiText.UJ() ? UiText.aRH() : UiText.aRg() });
		List<string> approvable;
		// Approvable requests are collected under the lock and answered afterwards through
		// CompleteRequest, which takes the lock itself.
		lock (task)
			approvable = task.pendingRequests.Where(p => AutoApproves(task, p.Value.Item4, p.Value.Item2)).Select(p => p.Key).ToList();
		foreach (var requestId in approvable)
			CompleteRequest(task, requestId, UiText.aRh(), null, null);
		Touch(task, true);
		ScheduleSave(task);
	}

	/// <summary>
	/// Detaches and disposes the agent of an idle task; the next turn starts a new process that
	/// continues the same session.
	/// </summary>
	public void ReleaseAgent(CodeTask task)
	{
		JsonProcessHost? runner;
		lock (task)
		{
			if (task.Busy)
				throw new InvalidOperationException(UiText.aRI());
			runner = task.runner;
			task.runner = null;
		}
		runner?.Dispose();
	}

	public void RenameTask(CodeTask task, string title)
	{
		title = title.Trim();
		if (title.Length == 0)
			return;
		// Titles longer than 80 characters are cut to 80.
		lock (task)
			task.Title = title.Length > 80 ? title[..80] : title;
		Touch(task, true);
		SaveTask(task);
	}

	/// <summary>
	/// Removes an idle task: its agent is stopped, it leaves the list at once, and its folder is
	/// deleted in the background followed by Snapshots.Collect over Dir.
	/// </summary>
	public void RemoveTask(CodeTask task)
	{
		lock (task)
		{
			if (task.Busy)
				throw new InvalidOperationException(UiText.aRi());
			task.runner?.Dispose();
			task.runner = null;
			// Set under the same lock SaveTask checks, so no save scheduled earlier can recreate
			// the folder after deletion.
			task.stopRequested = true;
		}
		lock (tasks)
			tasks.Remove(task);
		listChanged?.Invoke();
		_ = Task.Run(() =>
		{
			lock (task)
			{
				try
				{
					// Deleting while holding the task lock lets a SaveTask already running finish
					// first.
					Directory.Delete(Path.Combine(Dir, task.Id), true);
				}
				catch { }
			}
			Snapshots.Collect(Dir);
		});
	}

	/// <summary>
	/// Dispatches one agent message under the task lock; result messages and permission callbacks
	/// are handled after the lock is released.
	/// </summary>
	void OnMessage(CodeTask task, JsonProcessHost runner, JsonObject message)
	{
		var type = (string?)message[UiText.cv()];
		var requests = new List<(string Kind, string Text, string Id)>();
		lock (task)
		{
			// Messages from a replaced runner are dropped before they can change any card.
			if (task.runner != runner)
				return;  // a message from a replaced agent
			if (type == UiText.aN())
				HandleSystem(task, message);
			else if (type == UiText.aRJ())
				HandleStreamEvent(task, message);
			else if (type == UiText.JJ())
				HandleAssistant(task, message);
			else if (type == UiText.Io())
				HandleToolResults(task, message);
			else if (type == UiText.aQS())
			{
				if (HandlePermissionRequest(task, runner, message) is { } request)
					requests.Add(request);
			}
		}
		if (type == UiText.aDY())
		{
			var subtype = (string?)message[UiText.aQr()];
			// A result counts as cancelled when CancelTask or a stop decision set failed, or when
			// the message lacks the UiText.acp() field and its subtype is not the success value.
			var cancelled = task.failed || (string?)message[UiText.acp()] == null && subtype != UiText.aQU();
			// Output tokens from the result's usage object are added to the task total.
			if (message[UiText.acR()]?[UiText.acM()] is JsonValue tokens && tokens.TryGetValue<long>(out var count))
			{
				lock (task)
					task.OutTokens += count;
			}
			// Success needs the success subtype and no error flag set to true.
			var ok = subtype == UiText.aQU() && !(message[UiText.aCO()]?.GetValue<bool>() ?? false);
			FinishTurn(task, ok, cancelled,
				subtype == UiText.aQU() ? null : (string?)message[UiText.aDY()] ?? subtype,
				(string?)message[UiText.aDY()]);
			return;
		}
		// Every other message type only schedules a batched flush.
		ScheduleFlush(task);
		// Request callbacks run outside the lock, since a handler may answer them through
		// CompleteRequest.
		foreach (var (kind, text, id) in requests)
			runMessage?.Invoke(task, kind, text, id);
		if (requests.Count > 0)
			listChanged?.Invoke();
	}

	void HandleSystem(CodeTask task, JsonObject message)
	{
		var subtype = (string?)message[UiText.aQr()];
		// One subtype only records that the session exists, so StartAgentAsync continues it next
		// time.
		if (subtype == UiText.aRj())
		{
			task.HasSession = true;
			return;
		}
		if (subtype == UiText.aRK())
		{
			AddItem(task, UiText.TZ(), new JsonObject { [UiText.gz()] = UiText.aRL() });
			return;
		}
		// For this subtype, the tool card found by its tool use id gets a state that
		// HandleToolResults will not overwrite.
		if (subtype == UiText.aRk())
		{
			var toolId = (string?)message[UiText.aCp()];
			if (toolId != null && task.requestCounts.TryGetValue(toolId, out var index))
			{
				task.Items[index][UiText.tC()] = UiText.tE();
				MarkChanged(task, index);
			}
		}
	}

	/// <summary>Streaming segments: a block start creates the card, deltas append to it.</summary>
	void HandleStreamEvent(CodeTask task, JsonObject message)
	{
		// Streamed events from a sub-agent (messages with a parent field) are ignored; their
		// content arrives through HandleAssistant.
		if (message[UiText.aQq()] != null)
			return;
		var ev = message[UiText.aU()] as JsonObject;
		var type = (string?)ev?[UiText.cv()];
		// Message start: records the message id, forgets the previous message's block map, and
		// counts each message id as one request only once.
		if (type == UiText.aRl())
		{
			task.lastStatus = (string?)ev![UiText.acn()]?[UiText.Ed()];
			task.turnMap.Clear();
			var messageId = task.lastStatus;
			if (messageId != null && task.knownKeys.Add(messageId))
				task.Requests++;
			return;
		}
		if (type == UiText.aRM())
		{
			var blockType = (string?)ev![UiText.aRN()]?[UiText.cv()];
			// Only the two text-like block types get cards; all other block types are not
			// streamed.
			if (blockType != UiText.gz() && blockType != UiText.aCQ())
				return;
			var messageId = task.lastStatus;
			if (messageId == null)
				return;
			// The new card starts empty and carries a streaming flag that HandleAssistant or
			// FinishTurn removes.
			var index = (int)AddItem(task, blockType == UiText.gz() ? UiText.gz() : UiText.Ii(),
				new JsonObject { [UiText.gz()] = UiText.Bp(), [UiText.iN()] = true })[UiText.hQ()]!;
			// Maps the event's block index to the card, for example block 0 to card 7, so that
			// deltas for block 0 go to card 7.
			task.turnMap[((int?)ev[UiText.aRn()]).GetValueOrDefault()] = index;
			// Cards are queued under message id plus block type, in creation order, for
			// HandleAssistant to fill.
			if (!task.queuedTurnsByKey.TryGetValue(messageId + blockType, out var queue))
				task.queuedTurnsByKey[messageId + blockType] = queue = new Queue<int>();
			queue.Enqueue(index);
			return;
		}
		if (type == UiText.aRm())
		{
			// Deltas for an unknown block index are dropped.
			if (task.turnMap.TryGetValue(((int?)ev![UiText.aRn()]).GetValueOrDefault(), out var index))
			{
				var delta = ev[UiText.aFi()];
				// A delta carries its text under one of the two keys, depending on the block type.
				var text = (string?)delta?[UiText.gz()] ?? (string?)delta?[UiText.aCQ()];
				if (!string.IsNullOrEmpty(text))
				{
					var item = task.Items[index];
					// The card always holds the full text so far; the buffer only carries what the
					// next Flush still has to send.
					item[UiText.gz()] = (string?)item[UiText.gz()] + text;
					// A card already queued whole (for example right after AddItem) needs no
					// separate delta; otherwise "He" then "llo" are buffered as "Hello" and sent
					// once.
					if (!task.activeTurnIds.Contains(index))
					{
						if (!task.turnBuffers.TryGetValue(index, out var buffer))
							task.turnBuffers[index] = buffer = new StringBuilder();
						buffer.Append(text);
					}
				}
			}
		}
	}

	/// <summary>A complete assistant message: fills the streamed text cards (or adds them)
	/// and adds one card per tool call.</summary>
	void HandleAssistant(CodeTask task, JsonObject message)
	{
		// Counts the message as a request unless HandleStreamEvent already counted its id.
		var inner = message[UiText.acn()] as JsonObject;
		var messageId = (string?)inner?[UiText.Ed()] ?? UiText.Bp();
		if (messageId.Length > 0 && task.knownKeys.Add(messageId))
			task.Requests++;
		// A set parent field marks a sub-agent's message: its text blocks are ignored and its tool
		// cards are tagged with the parent.
		var parent = (string?)message[UiText.aQq()];
		if (inner?[UiText.aCM()] is not JsonArray content)
			return;
		foreach (var block in content.OfType<JsonObject>())
		{
			var type = (string?)block[UiText.cv()];
			if (type == UiText.gz() || type == UiText.aCQ())
			{
				if (parent == null)
				{
					var text = (string?)block[type == UiText.gz() ? UiText.gz() : UiText.aCQ()] ?? UiText.Bp();
					// A streamed card for this message and block type is filled with the final
					// text, and its streaming flag is removed; blocks that were never streamed get
					// a new card, unless they are blank.
					if (task.queuedTurnsByKey.TryGetValue(messageId + type, out var queue) && queue.Count > 0)
					{
						var index = queue.Dequeue();
						var item = task.Items[index];
						item[UiText.gz()] = text;
						item.Remove(UiText.iN());
						MarkChanged(task, index);
					}
					else if (text.Trim().Length > 0)
						AddItem(task, type == UiText.gz() ? UiText.gz() : UiText.Ii(), new JsonObject { [UiText.gz()] = text });
				}
			}
			else if (type == UiText.aCq())
			{
				// Missing id or name fall back to fixed defaults so that a card is still created.
				var toolId = (string?)block[UiText.Ed()] ?? UiText.Bp();
				var name = (string?)block[UiText.tg()] ?? UiText.Kd();
				var input = block[UiText.cV()] as JsonObject ?? new JsonObject();
				var card = DescribeTool(task, name, input);
				card[UiText.Ed()] = toolId;
				card[UiText.tC()] = UiText.lU();
				if (parent != null)
					card[UiText.df()] = parent;
				var added = AddItem(task, UiText.Kd(), card);
				// Tool use ids map to card indices, so results, permission requests and system
				// notices can find their card later.
				task.requestCounts[toolId] = (int)added[UiText.hQ()]!;
			}
		}
		// The first assistant message moves the task from the starting state to the working state.
		if (task.State == UiText.bP())
			task.State = UiText.aqx();
	}

	/// <summary>
	/// Builds the display fields of a tool card: a title and a detail per known tool name, with
	/// file paths shown relative to the project where they lie inside it.
	/// </summary>
	JsonObject DescribeTool(CodeTask task, string name, JsonObject input)
	{
		var card = new JsonObject { [UiText.tg()] = name };
		if (name == UiText.aRO())
		{
			card[UiText.bv()] = UiText.aRt() + Path.GetFileName(Value(UiText.aRU()) ?? UiText.Bp());
			card[UiText.tH()] = PathOf(Value(UiText.aRU()));
		}
		else if (name == UiText.aRq())
		{
			var path = Value(UiText.aRU());
			// The title prefix depends on whether the target file already exists, resolved against
			// the project folder.
			card[UiText.bv()] = (path != null && File.Exists(Path.GetFullPath(path, task.Project)) ? UiText.aRV() : UiText.aRu())
				+ Path.GetFileName(Value(UiText.aRU()) ?? UiText.Bp());
			card[UiText.tH()] = PathOf(Value(UiText.aRU()));
			card[UiText.Ud()] = PathOf(Value(UiText.aRU()));
		}
		else if (name == UiText.aRo() || name == UiText.aRr())
		{
			card[UiText.bv()] = UiText.aRv() + Path.GetFileName(Value(UiText.aRU()) ?? UiText.Bp());
			card[UiText.tH()] = PathOf(Value(UiText.aRU()));
			card[UiText.Ud()] = PathOf(Value(UiText.aRU()));
		}
		else if (name == UiText.aRs())
		{
			card[UiText.bv()] = UiText.aRv() + Path.GetFileName(Value(UiText.aRW()) ?? UiText.Bp());
			card[UiText.tH()] = PathOf(Value(UiText.aRW()));
		}
		else if (name == UiText.aRP() || name == UiText.le())
		{
			var description = Value(UiText.tu());
			card[UiText.bv()] = description != null && description.Length > 0 ? description : UiText.aRw();
			card[UiText.tH()] = Value(UiText.aW());
			// Marks command-like tools; FinishTurnAsync collects only cards with this flag into
			// the turn's tool list.
			card[UiText.lc()] = true;
		}
		else if (name == UiText.aRp())
		{
			card[UiText.bv()] = UiText.aRX();
			card[UiText.tH()] = Value(UiText.aRx());
		}
		else if (name == UiText.aRQ())
		{
			card[UiText.bv()] = UiText.aRY();
			card[UiText.tH()] = Value(UiText.aRx());
		}
		else if (name == UiText.aRT())
		{
			card[UiText.bv()] = UiText.aRy();
			card[UiText.tH()] = Value(UiText.aCh());
		}
		else if (name == UiText.ML() || name == UiText.aRR())
		{
			card[UiText.bv()] = UiText.aRZ() + (Value(UiText.tu()) ?? UiText.aRz());
			// Long input text is shortened to 400 characters, keeping its beginning and end.
			card[UiText.tH()] = Truncate(Value(UiText.aNr()) ?? UiText.Bp(), 400);
		}
		else if (name == UiText.aRS())
		{
			card[UiText.bv()] = UiText.WX();
			if (input[UiText.tI()] is JsonArray todos)
				card[UiText.tI()] = new JsonArray(todos.OfType<JsonObject>().Select(t => (JsonNode)new JsonObject
				{
					[UiText.gz()] = (string?)t[UiText.aCM()] ?? UiText.Bp(),
					[UiText.tC()] = (string?)t[UiText.UD()] ?? UiText.JK()
				}).ToArray());
		}
		else if (name.StartsWith(UiText.arA()))
		{
			card[UiText.bv()] = UiText.adb();
			card[UiText.tH()] = Value(UiText.aMx());
		}
		else
		{
			// For names with the UiText.ara() prefix, the last part after splitting on
			// UiText.arB() is used with underscores as spaces; a last part "read_file" becomes
			// "read file".
			card[UiText.bv()] = name.StartsWith(UiText.ara())
				? name.Split(UiText.arB(), StringSplitOptions.None).Last().Replace('_', ' ')
				: name;
			// Any other tool shows its raw input JSON, shortened to 300 characters.
			card[UiText.tH()] = Truncate(input.ToJsonString(), 300);
		}
		return card;

		string? Value(string key) => (string?)input[key];
		string PathOf(string? path) => path != null ? RelativePath(task.Project, path) : UiText.Bp();
	}

	/// <summary>
	/// Relative paths are resolved against root; inside the root the result is relative with '/'
	/// separators, otherwise absolute. For root C:\p, "src\a.cs" gives "src/a.cs", while
	/// "C:\q\b.cs" stays "C:\q\b.cs". A path GetFullPath rejects is returned unchanged.
	/// </summary>
	static string RelativePath(string root, string path)
	{
		try
		{
			var full = Path.GetFullPath(path, root);
			return IsInside(root, full) ? Path.GetRelativePath(root, full).Replace('\\', '/') : full;
		}
		catch
		{
			return path;
		}
	}

	static bool IsInside(string root, string path)
	{
		try
		{
			// The root gets UiText.abr() appended before the prefix test, so the comparison is not
			// a plain string prefix of the root; the test ignores case and any exception counts as
			// outside.
			var prefix = Path.GetFullPath(root).TrimEnd('\\') + UiText.abr();
			return Path.GetFullPath(path, root).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>Keeps the first two thirds and the last third of an over-long text.</summary>
	static string Truncate(string text, int max)
	{
		// With max 400 this keeps 266 leading and 133 trailing characters around the marker
		// (integer division); texts of at most max characters are returned unchanged.
		if (text.Length > max)
			return text[..(max * 2 / 3)] + UiText.arb() + text[^(max / 3)..];
		return text;
	}

	/// <summary>
	/// Applies tool results to the tool cards they answer, matched by tool use id; blocks of other
	/// types or with unknown ids are skipped.
	/// </summary>
	void HandleToolResults(CodeTask task, JsonObject message)
	{
		if (message[UiText.acn()]?[UiText.aCM()] is not JsonArray content)
			return;
		// The message-level result object is per message, not per block.
		var result = message[UiText.arC()] as JsonObject;
		foreach (var block in content.OfType<JsonObject>())
		{
			if ((string?)block[UiText.cv()] != UiText.arc())
				continue;
			var toolId = (string?)block[UiText.aCp()];
			if (toolId == null || !task.requestCounts.TryGetValue(toolId, out var index))
				continue;
			var card = task.Items[index];
			// A missing error flag counts as success.
			var isError = block[UiText.aCO()]?.GetValue<bool>() ?? false;
			// Output is either a plain string or the text parts of an array joined with a fixed
			// separator; anything else gives the fallback value.
			var output = block[UiText.aCM()] switch
			{
				JsonValue value => (string?)(JsonNode)value ?? UiText.Bp(),
				JsonArray parts => string.Join(UiText.OB(), parts.OfType<JsonObject>()
					.Where(p => (string?)p[UiText.cv()] == UiText.gz())
					.Select(p => (string?)p[UiText.gz()])),
				_ => UiText.Bp()
			};
			// A state set by HandleSystem for this tool is kept, and the result does not overwrite
			// it.
			if ((string?)card[UiText.tC()] != UiText.tE())
				card[UiText.tC()] = isError ? UiText.ks() : UiText.td();
			if (output.Length > 0)
			{
				var tool = (string?)card[UiText.tg()];
				// Two tools keep their cards without the output; the others store it shortened to
				// 2400 characters.
				if (tool != UiText.aRO() && tool != UiText.aRS())
					card[UiText.FV()] = Truncate(output, 2400);
			}
			// The patch is attached only when the message holds a single result, since the result
			// object cannot be matched to one of several tools.
			if (result != null && content.Count == 1)
				AttachPatch(card, result);
			MarkChanged(task, index);
		}
	}

	/// <summary>
	/// Adds diff lines and counts to a tool card, either from structured hunks or, for a created
	/// file, by prefixing every line of its content; any other result leaves the card unchanged.
	/// </summary>
	static void AttachPatch(JsonObject card, JsonObject result)
	{
		var lines = new List<string>();
		if (result[UiText.arD()] is JsonArray { Count: > 0 } hunks)
		{
			foreach (var hunk in hunks.OfType<JsonObject>())
			{
				// Each hunk gets a header line built from its four numbers, followed by its own
				// lines.
				lines.Add($"{UiText.ard()}{(int?)hunk[UiText.arE()]}{UiText.UM()}{(int?)hunk[UiText.are()]}{UiText.arF()}{(int?)hunk[UiText.arf()]}{UiText.UM()}{(int?)hunk[UiText.arG()]}{UiText.arg()}");
				if (hunk[UiText.arH()] is JsonArray hunkLines)
					lines.AddRange(hunkLines.Select(l => (string?)l ?? UiText.Bp()));
			}
		}
		else if ((string?)result[UiText.cv()] == UiText.arh() && (string?)result[UiText.aCM()] is { } created)
			lines.AddRange(LineDiff.Split(created).Select(l => UiText.Bt() + l));
		else
			return;
		// Added and removed counts come from lines starting with '+' or '-'.
		card[UiText.Ts()] = lines.Count(l => l.StartsWith('+'));
		card[UiText.ig()] = lines.Count(l => l.StartsWith('-'));
		// At most 160 lines are kept, each cut to 400 characters with a marker; with 200 lines,
		// 160 are kept and 40 recorded as hidden.
		card[UiText.tJ()] = new JsonArray(lines.Take(160).Select(l => (JsonNode)(l.Length > 400 ? l[..400] + UiText.Gu() : l)).ToArray());
		if (lines.Count > 160)
			card[UiText.arI()] = lines.Count - 160;
	}

	/// <summary>
	/// Decides whether a request is answered without asking the user. Two tools always ask. One
	/// mode allows anything that does not write plus writes inside the project; another allows only
	/// writes inside the project; every other mode allows nothing.
	/// </summary>
	bool AutoApproves(CodeTask task, string tool, JsonObject input)
	{
		if (tool == UiText.ari() || tool == UiText.arJ())
			return false;
		var writes = writeTools.Contains(tool);
		// The target path is taken from either of two input keys; without a path a write never
		// counts as inside.
		var path = (string?)input[UiText.aRU()] ?? (string?)input[UiText.aRW()];
		var inside = path != null && IsInside(task.Project, path);
		if (task.Mode == UiText.Uk())
			return !writes || inside;
		if (task.Mode == UiText.UJ())
			return writes && inside;
		return false;
	}

	/// <summary>A permission request: answered at once where the mode allows it, else
	/// turned into an approval (or question) card that waits for CompleteRequest.</summary>
	(string Kind, string Text, string Id)? HandlePermissionRequest(CodeTask task, JsonProcessHost runner, JsonObject message)
	{
		// Returns the (kind, text, id) tuple for runMessage when a card was created, or null when
		// the request was answered at once.
		var requestId = (string?)message[UiText.aQs()] ?? UiText.Bp();
		var request = message[UiText.aaV()] as JsonObject;
		// Requests of any other subtype get an immediate fixed reply and no card.
		if ((string?)request?[UiText.aQr()] != UiText.arj())
		{
			runner.SendCommandText(requestId, UiText.arK());
			return null;
		}
		var tool = (string?)request![UiText.ark()] ?? UiText.Kd();
		var input = request[UiText.cV()]?.DeepClone() as JsonObject ?? new JsonObject();
		var suggestions = request[UiText.arL()]?.DeepClone() as JsonArray;
		var toolUseId = (string?)request[UiText.aCp()];
		JsonObject card;
		if (AutoApproves(task, tool, input))
		{
			// Auto-approval sends the original input back unchanged and flags the tool's existing
			// card.
			runner.SendCommand(requestId, new JsonObject { [UiText.aRE()] = UiText.aRh(), [UiText.arl()] = input });
			if (toolUseId != null && task.requestCounts.TryGetValue(toolUseId, out var approved))
			{
				task.Items[approved][UiText.Uk()] = true;
				MarkChanged(task, approved);
			}
			return null;
		}
		// This tool asks the user questions: it gets a question card, and its tool card is
		// re-kinded so it is not shown as a pending tool.
		if (tool == UiText.ari())
		{
			card = AddItem(task, UiText.Tz(), new JsonObject
			{
				[UiText.anj()] = requestId,
				[UiText.tr()] = input[UiText.tr()]?.DeepClone() ?? new JsonArray(),
				[UiText.tC()] = UiText.lu()
			});
			if (toolUseId != null && task.requestCounts.TryGetValue(toolUseId, out var asked))
			{
				task.Items[asked][UiText.FX()] = UiText.arM();
				MarkChanged(task, asked);
			}
		}
		else
		{
			var described = DescribeTool(task, tool, input);
			var fields = new JsonObject
			{
				[UiText.anj()] = requestId,
				[UiText.Kd()] = tool,
				[UiText.bv()] = ApprovalTitle(tool, described),
				[UiText.tH()] = (string?)described[UiText.tH()],
				[UiText.tN()] = ApprovalDetail(tool, input),
				[UiText.tC()] = UiText.lu()
			};
			// The card records whether suggestions came with the request, since CompleteRequest
			// can apply them.
			fields[UiText.Tl()] = suggestions != null && suggestions.Count > 0;
			var path = (string?)input[UiText.aRU()] ?? (string?)input[UiText.aRW()];
			// Flags a target path outside the project so that the approval card can show it.
			fields[UiText.tl()] = path != null && !IsInside(task.Project, path);
			fields[UiText.arm()] = (string?)request[UiText.tu()];
			card = AddItem(task, UiText.rj(), fields);
		}
		// Pending entry holds the card index, the input, the suggestions and the tool name;
		// CompleteRequest, CancelTask, SetTaskMode and FinishTurn all read it.
		task.pendingRequests[requestId] = ((int)card[UiText.hQ()]!, input, suggestions, tool);
		// The waiting state is cleared again by CompleteRequest once no request remains pending.
		task.State = UiText.aqY();
		task.finishing = true;
		return tool == UiText.ari()
			? (UiText.Tz(), (string?)input[UiText.tr()]?[0]?[UiText.Tz()] ?? UiText.arn(), requestId)
			: (UiText.arN(), ApprovalTitle(tool, DescribeTool(task, tool, input)), requestId);
	}

	/// <summary>
	/// Title for an approval card, based on the card DescribeTool built, with fixed fallbacks per
	/// tool group.
	/// </summary>
	static string? ApprovalTitle(string tool, JsonObject card)
	{
		if (tool == UiText.aRP() || tool == UiText.le())
			return (string?)card[UiText.bv()] ?? UiText.aRw();
		if (tool == UiText.aRo() || tool == UiText.aRs() || tool == UiText.aRq() || tool == UiText.aRr())
			return (string?)card[UiText.bv()] ?? UiText.arO();
		if (tool == UiText.arJ())
			return UiText.aro();
		if (tool == UiText.aRT())
			return UiText.aRy();
		return (string?)card[UiText.bv()] ?? tool;
	}

	/// <summary>
	/// Detail text for an approval card, shown as prefixed lines where the tool edits or writes
	/// text.
	/// </summary>
	static string? ApprovalDetail(string tool, JsonObject input)
	{
		if (tool == UiText.aRP() || tool == UiText.le())
			return Value(UiText.aW());
		if (tool == UiText.aRq())
			return PrefixLines(Value(UiText.aCM()), '+', 80);
		// Shows up to 40 old lines with '-' and up to 60 new lines with '+'.
		if (tool == UiText.aRo())
			return PrefixLines(Value(UiText.arP()), '-', 40) + UiText.OB() + PrefixLines(Value(UiText.arp()), '+', 60);
		// Shows the first six edits, each with up to 20 old and 30 new lines.
		if (tool == UiText.aRr() && input[UiText.UJ()] is JsonArray edits)
			return string.Join(UiText.arQ(), edits.OfType<JsonObject>().Take(6)
				.Select(e => PrefixLines((string?)e[UiText.arP()], '-', 20) + UiText.OB() + PrefixLines((string?)e[UiText.arp()], '+', 30)));
		if (tool == UiText.arJ())
			return Value(UiText.wD());
		if (tool == UiText.aRT())
		{
			var url = Value(UiText.aCh());
			var prompt = Value(UiText.aNr());
			return url + (prompt != null ? UiText.Ym() + prompt : UiText.Bp());
		}
		// Other tools show their indented input JSON, shortened to 1500 characters.
		return Truncate(input.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), 1500);

		string? Value(string key) => (string?)input[key];
	}

	/// <summary>
	/// Answers one pending request and updates its card; an id that is no longer pending (already
	/// answered, cancelled or expired) throws.
	/// </summary>
	public void CompleteRequest(CodeTask task, string requestId, string decision, string? message, JsonObject? answers)
	{
		var stop = false;
		lock (task)
		{
			if (!task.pendingRequests.Remove(requestId, out var pending))
				throw new InvalidOperationException(UiText.arq());
			var runner = task.runner;
			var card = task.Items[pending.Item1];
			JsonObject reply;
			// Question requests: a refusing decision or missing answers sends a refusal; otherwise
			// the answers are added to a copy of the stored input and sent back as an approval.
			if (pending.Item4 == UiText.ari())
			{
				if (decision == UiText.TL() || decision == UiText.HR() || answers == null)
				{
					reply = new JsonObject { [UiText.aRE()] = UiText.TL(), [UiText.acn()] = message ?? UiText.arR() };
					card[UiText.tC()] = UiText.rA();
				}
				else
				{
					var input = (JsonObject)pending.Item2.DeepClone();
					input[UiText.tT()] = answers.DeepClone();
					reply = new JsonObject { [UiText.aRE()] = UiText.aRh(), [UiText.arl()] = input };
					card[UiText.tC()] = UiText.arr();
					card[UiText.tT()] = answers.DeepClone();
				}
			}
			else if (decision == UiText.aRh() || decision == UiText.Tl())
			{
				// Both approving decisions send back the stored input; the second also passes the
				// request's suggestions to the agent.
				reply = new JsonObject { [UiText.aRE()] = UiText.aRh(), [UiText.arl()] = pending.Item2.DeepClone() };
				if (decision == UiText.Tl() && pending.Item3 is { Count: > 0 } suggestions)
				{
					reply[UiText.arS()] = suggestions.DeepClone();
					// Accepting a suggestion that switches the agent to the other mode also moves
					// the task from UiText.rj() to UiText.UJ(), so that AutoApproves follows the
					// agent.
					if (suggestions.Any(s => (string?)s?[UiText.cv()] == UiText.Bnc() && (string?)s?[UiText.aRd()] == UiText.aRH())
						&& task.Mode == UiText.rj())
						task.Mode = UiText.UJ();
				}
				card[UiText.tC()] = decision;
			}
			else
			{
				// Any other decision refuses; the UiText.HR() decision also asks the agent to stop
				// and marks the turn as cancelled.
				stop = decision == UiText.HR();
				reply = new JsonObject
				{
					[UiText.aRE()] = UiText.TL(),
					[UiText.acn()] = string.IsNullOrWhiteSpace(message) ? UiText.arT() : UiText.ars() + message
				};
				if (stop)
					reply[UiText.aRF()] = true;
				card[UiText.tC()] = UiText.TL();
				if (!string.IsNullOrWhiteSpace(message))
					card[UiText.aT()] = message;
			}
			// The card is updated before the reply is sent, under the same lock.
			MarkChanged(task, pending.Item1);
			runner?.SendCommand(requestId, reply);
			// The task goes back to the working state once no request is left waiting.
			if (task.pendingRequests.Count == 0 && task.State == UiText.aqY())
				task.State = UiText.aqx();
			if (stop)
				task.failed = true;
			task.finishing = true;
		}
		ScheduleFlush(task);
		listChanged?.Invoke();
	}

	/// <summary>
	/// Handles an agent process ending: stale runners are ignored, an unexpected exit during a turn
	/// adds an error card with the end of stderr (or the exit code), and the turn is closed as
	/// cancelled.
	/// </summary>
	void OnExited(CodeTask task, JsonProcessHost runner, int exitCode)
	{
		bool busy;
		lock (task)
		{
			if (task.runner != runner)
				return;
			task.runner = null;
			busy = task.Busy;
			// No error card after CancelTask or a stop decision, since the exit was requested.
			if (busy && !task.failed)
			{
				var tail = runner.ErrorTail;
				AddItem(task, UiText.TZ(), new JsonObject
				{
					[UiText.gz()] = UiText.art() + (tail == null || tail.Length <= 0
						? $"{UiText.arU()}{exitCode}{UiText.pw()}"
						: UiText.ZQ() + Truncate(tail, 600)),
					[UiText.Uf()] = UiText.cD()
				});
			}
		}
		// Disposed outside the lock; task.runner was already cleared, so the next turn starts a
		// new process.
		runner.Dispose();
		if (busy)
			FinishTurn(task, false, true, null, null);
	}

	/// <summary>
	/// Closes the running turn once; a second call, for example after both a result message and the
	/// exit, finds the task not busy and returns.
	/// </summary>
	void FinishTurn(CodeTask task, bool ok, bool cancelled, string? error, string? result)
	{
		int turn;
		lock (task)
		{
			if (!task.Busy)
				return;
			turn = task.Turn;
			// The turn's wall time is added to task.Seconds; the stopwatch is cleared further
			// down.
			task.Seconds += task.elapsedTimer?.Elapsed.TotalSeconds ?? 0d;
			// Requests still open can no longer be answered, so their cards get the expired value.
			foreach (var (_, pending) in task.pendingRequests)
			{
				task.Items[pending.Item1][UiText.tC()] = UiText.Oi();
				MarkChanged(task, pending.Item1);
			}
			task.pendingRequests.Clear();
			// Only this turn's cards are revisited: still-running tool cards become cancelled or
			// done, and leftover streaming flags are removed.
			foreach (var item in task.Items.Skip(task.retryCount))
			{
				if ((string?)item[UiText.FX()] == UiText.Kd() && (string?)item[UiText.tC()] == UiText.lU())
				{
					item[UiText.tC()] = cancelled ? UiText.bq() : UiText.td();
					MarkChanged(task, (int)item[UiText.hQ()]!);
				}
				if (item[UiText.iN()] != null)
				{
					item.Remove(UiText.iN());
					MarkChanged(task, (int)item[UiText.hQ()]!);
				}
			}
			// Success and cancellation give the same final state; only a failure sets the error
			// state and an error text.
			task.State = ok || cancelled ? UiText.Sg() : UiText.bo();
			if (!ok && !cancelled)
				task.Error = error ?? UiText.aru();
			// Starts the idle clock that SweepIdle compares against.
			task.lastActivity = DateTime.Now;
			// Per-message stream maps are cleared so that the next turn starts empty.
			task.queuedTurnsByKey.Clear();
			task.turnMap.Clear();
			// The turn card is marked pending until FinishTurnAsync fills in diffs and the
			// summary.
			var card = AddItem(task, UiText.Ty(), new JsonObject
			{
				[UiText.td()] = ok && !cancelled,
				[UiText.bq()] = cancelled,
				[UiText.tx()] = (int)Math.Round(task.elapsedTimer?.Elapsed.TotalSeconds ?? 0d),
				[UiText.JK()] = true,
				[UiText.bo()] = ok || cancelled ? null : Truncate(error ?? UiText.Bp(), 600)
			});
			task.elapsedTimer = null;
			// Remembers the turn card so that FinishTurnAsync can fill it.
			task.currentTurnIndex = (int)card[UiText.hQ()]!;
		}
		Touch(task, true);
		SaveTask(task);
		// Snapshotting and summarising run in the background so that callers such as OnMessage
		// return at once.
		_ = Task.Run(() => FinishTurnAsync(task, turn, ok, cancelled, result));
	}

	/// <summary>After a turn: diffs the project against the turn's baseline, asks the model
	/// for a short summary and fills the turn card.</summary>
	async Task FinishTurnAsync(CodeTask task, int turn, bool ok, bool cancelled, string? result)
	{
		// Takes the end snapshot, compares it with the turn's start and with the task baseline,
		// asks for a summary, fills the turn card and reports the outcome through runMessage.
		var dir = Path.Combine(Dir, task.Id);
		var turnChanges = new List<FileChange>();
		var totalChanges = new List<FileChange>();
		try
		{
			var before = Snapshots.Read(SnapshotFile(dir, UiText.arV(), turn));
			var after = Snapshots.Take(task.Project, before, CancellationToken.None);
			// Saved as this turn's end snapshot, which LoadSnapshots and the next RunTurnAsync
			// read.
			Snapshots.Save(after, SnapshotFile(dir, UiText.arv(), turn));
			// Without a start snapshot the turn reports no changes.
			if (before != null)
				turnChanges = Snapshots.Compare(before, after);
			var baseline = Snapshots.Read(Path.Combine(dir, UiText.aSB()));
			if (baseline != null)
				totalChanges = Snapshots.Compare(baseline, after);
		}
		catch (Exception) { }
		List<JsonObject> items;
		string request;
		lock (task)
		{
			// Cards are cloned under the lock so that the summary work below can read them without
			// holding it.
			items = task.Items.Where(i => (int?)i[UiText.Ty()] == turn).Select(i => (JsonObject)i.DeepClone()).ToList();
			request = items.FirstOrDefault(i => (string?)i[UiText.FX()] == UiText.Io())?[UiText.gz()]?.GetValue<string>() ?? UiText.Bp();
		}
		// At most the last 8 top-level command cards of the turn, with their detail cut to 160
		// characters.
		var tools = items
			.Where(i => (string?)i[UiText.FX()] == UiText.Kd() && i[UiText.lc()] != null && i[UiText.df()] == null)
			.Select(i => new JsonObject
			{
				[UiText.lc()] = Truncate((string?)i[UiText.tH()] ?? UiText.Bp(), 160),
				[UiText.bv()] = (string?)i[UiText.bv()],
				[UiText.td()] = (string?)i[UiText.tC()] == UiText.td(),
				[UiText.tC()] = (string?)i[UiText.tC()]
			})
			.TakeLast(8).ToList();
		// The last text card of the turn is used as the reply, falling back to the result
		// message's text.
		var reply = items.LastOrDefault(i => (string?)i[UiText.FX()] == UiText.gz())?[UiText.gz()]?.GetValue<string>() ?? result ?? UiText.Bp();
		var inspection = ProjectInspector.InspectProject(task.Project);
		JsonObject? summary = null;
		// No summary for cancelled turns, without a ready engine, or when there is neither a
		// change nor a reply.
		if (!cancelled && engine.IsReady && (turnChanges.Count > 0 || reply.Length > 0))
			summary = await SummarizeTurnAsync(request, reply, turnChanges, tools);
		lock (task)
		{
			var index = task.currentTurnIndex;
			// The index is checked because the card list may have changed while the summary was
			// being made.
			if (index < 0 || index >= task.Items.Count)
				return;
			var card = task.Items[index];
			card.Remove(UiText.JK());
			card[UiText.GP()] = turnChanges.Count;
			card[UiText.Ts()] = turnChanges.Sum(c => c.Add);
			card[UiText.ig()] = turnChanges.Sum(c => c.Del);
			// At most 40 changed files are listed; the counts above still cover all of them.
			card[UiText.UC()] = new JsonArray(turnChanges.Take(40).Select(FileChangeToJson).ToArray());
			card[UiText.Ub()] = new JsonArray(tools.Select(t => (JsonNode)t).ToArray());
			if (summary != null)
			{
				card[UiText.tY()] = summary[UiText.tY()]?.DeepClone();
				card[UiText.tZ()] = summary[UiText.tZ()]?.DeepClone();
				card[UiText.UE()] = summary[UiText.UE()]?.DeepClone();
			}
			if (inspection[UiText.Ij()] != null)
				card[UiText.Ij()] = inspection[UiText.Ij()]!.DeepClone();
			if (inspection[UiText.abw()] != null)
				card[UiText.abw()] = inspection[UiText.abw()]!.DeepClone();
			// The task total is recomputed against the baseline, so it covers all turns and any
			// restores.
			task.Total = new JsonObject
			{
				[UiText.GP()] = totalChanges.Count,
				[UiText.Ts()] = totalChanges.Sum(c => c.Add),
				[UiText.ig()] = totalChanges.Sum(c => c.Del)
			};
			MarkChanged(task, index);
			task.finishing = true;
		}
		ScheduleFlush(task);
		SaveTask(task);
		listChanged?.Invoke();
		// The headline comes from the summary; without one, a successful turn reports its file
		// count, e.g. 3 gives the plural suffix UiText.Gt(), while 1 leaves it out.
		var headline = summary?[UiText.tY()]?.GetValue<string>();
		string text;
		if (cancelled)
			text = UiText.Bnf();
		else if (!ok)
			text = UiText.aru();
		else
			text = headline ?? (turnChanges.Count > 0
				? $"{UiText.Bne()}{turnChanges.Count}{UiText.mP()}{(turnChanges.Count == 1 ? UiText.Bp() : UiText.Gt())}{UiText.BnF()}"
				: UiText.BnE());
		runMessage?.Invoke(task, ok || cancelled ? UiText.BP() : UiText.bo(), text, null);
	}

	/// <summary>
	/// Builds a prompt from the request (max 1500 characters), the reply (max 3000), up to 30
	/// changed files and the tool list, and streams a JSON answer from the local engine.
	/// </summary>
	async Task<JsonObject?> SummarizeTurnAsync(string request, string reply, List<FileChange> changes, List<JsonObject> tools)
	{
		try
		{
			var prompt = new StringBuilder();
			prompt.Append(UiText.Bnp()).Append(Truncate(request, 1500)).Append(UiText.Ym());
			prompt.Append(UiText.BnQ()).Append(Truncate(reply, 3000)).Append(UiText.Ym());
			if (changes.Count > 0)
				prompt.Append(UiText.Bnq()).Append(string.Join(UiText.OB(), changes.Take(30)
					.Select(c => $"{c.Status}{UiText.bJ()}{c.Path}{UiText.mq()}{c.Add}{UiText.BnD()}{c.Del}{UiText.CH()}"))).Append(UiText.Ym());
			if (tools.Count > 0)
				prompt.Append(UiText.BnR()).Append(string.Join(UiText.OB(), tools
					.Select(t => (((bool?)t[UiText.td()] ?? false) ? UiText.td() : UiText.Bnd()) + UiText.ZQ() + (string?)t[UiText.lc()]))).Append(UiText.Ym());
			prompt.Append(UiText.Bnr());
			var body = client.ChatBody(new[] { new ChatTurn(UiText.Io(), prompt.ToString(), null) }, false, UiText.LW(), 400, true, responseFormat, null, null, false);
			body[UiText.aFI()] = true;
			var text = new StringBuilder();
			// Gives up after 45 seconds; the timeout, a streamed error, invalid JSON or a
			// non-object answer all give null.
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
			await foreach (var ev in client.StreamBodyAsync(body, timeout.Token))
			{
				if (ev.Error != null)
					return null;
				if (ev.Content is { Length: > 0 } content)
					text.Append(content);
			}
			return JsonNode.Parse(text.ToString()) as JsonObject;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Binary and big flags are set to null rather than false when they do not apply.
	/// </summary>
	static JsonNode FileChangeToJson(FileChange change) => new JsonObject
	{
		[UiText.Ud()] = change.Path,
		[UiText.UD()] = change.Status,
		[UiText.Ts()] = change.Add,
		[UiText.ig()] = change.Del,
		[UiText.arX()] = change.Binary ? true : null,
		[UiText.arx()] = change.Big ? true : null
	};

	/// <summary>The turn's baseline and its end state; a turn that is still the latest is
	/// compared against the project as it is now.</summary>
	(Snapshot Before, Snapshot After)? LoadSnapshots(CodeTask task, int turn)
	{
		var dir = Path.Combine(Dir, task.Id);
		// Turn 0 or less means the whole task and uses turn 1's start snapshot, the project before
		// the task; without it there is nothing to compare.
		var before = Snapshots.Read(SnapshotFile(dir, UiText.arV(), turn <= 0 ? 1 : turn));
		if (before == null)
			return null;
		// Past turns use their saved end snapshot; the latest turn, the whole task, or a missing
		// end file take a live snapshot, e.g. with task.Turn = 5, turn 3 compares start 3 with end
		// 3, turn 5 compares start 5 with the project now.
		var after = turn <= 0 || turn >= task.Turn ? null : Snapshots.Read(SnapshotFile(dir, UiText.arv(), turn));
		if (after == null)
		{
			var previous = Snapshots.Read(SnapshotFile(dir, UiText.arv(), task.Turn))
				?? Snapshots.Read(SnapshotFile(dir, UiText.arV(), task.Turn));
			after = Snapshots.Take(task.Project, previous, CancellationToken.None);
		}
		return (before, after);
	}

	public JsonObject GetTurnDiff(CodeTask task, int turn)
	{
		var snapshots = LoadSnapshots(task, turn);
		// No snapshots give an empty change list rather than an error.
		var changes = snapshots is { } pair ? Snapshots.Compare(pair.Before, pair.After) : new List<FileChange>();
		return new JsonObject
		{
			[UiText.Ty()] = turn,
			[UiText.GP()] = new JsonArray(changes.Select(FileChangeToJson).ToArray()),
			[UiText.Ts()] = changes.Sum(c => c.Add),
			[UiText.ig()] = changes.Sum(c => c.Del),
			[UiText.arW()] = snapshots is { } truncated && truncated.After.Truncated ? true : null
		};
	}

	public JsonObject GetFileDiff(CodeTask task, int turn, string path)
	{
		// Unlike GetTurnDiff, a missing baseline throws here.
		var (before, after) = LoadSnapshots(task, turn) ?? throw new InvalidOperationException(UiText.arw());
		var (oldText, oldBinary, oldBig) = Snapshots.Content(before, path);
		var (newText, newBinary, newBig) = Snapshots.Content(after, path);
		var diff = new JsonObject { [UiText.Ud()] = path, [UiText.Ty()] = turn };
		// Binary on either side gives only a flag, no hunks.
		if (oldBinary | newBinary)
		{
			diff[UiText.arX()] = true;
			return diff;
		}
		// Big content, or content missing on a side, also gives only a flag.
		if (oldBig | newBig || oldText == null || newText == null)
		{
			diff[UiText.arx()] = true;
			return diff;
		}
		var lines = 0;
		var hunks = new JsonArray();
		// Hunks use 3 lines of context; lines longer than 2000 characters are cut.
		foreach (var hunk in LineDiff.Hunks(oldText, newText, 3))
		{
			// The limit is checked before each hunk, so the hunk that passes 3000 lines is still
			// included and the rest are flagged as cut off.
			if (lines > 3000)
			{
				diff[UiText.aMJ()] = true;
				break;
			}
			hunks.Add(new JsonObject
			{
				[UiText.RK()] = hunk.OldStart,
				[UiText.ali()] = hunk.OldCount,
				[UiText.cy()] = hunk.NewStart,
				[UiText.arY()] = hunk.NewCount,
				[UiText.arH()] = new JsonArray(hunk.Lines.Select(l => (JsonNode)(l.Length > 2000 ? l[..2000] + UiText.Gu() : l)).ToArray())
			});
			lines += hunk.Lines.Count;
		}
		diff[UiText.ary()] = hunks;
		// The status is one of three values: absent from the baseline, absent from the end state,
		// or present in both.
		diff[UiText.UD()] = !before.Files.ContainsKey(path) ? UiText.aSA() : !after.Files.ContainsKey(path) ? UiText.arz() : UiText.arZ();
		return diff;
	}

	/// <summary>Puts the project (or one file) back to a turn's baseline; the agent is told
	/// about it with the next prompt and restarts fresh.</summary>
	public JsonObject RestoreSnapshot(CodeTask task, int turn, string? path)
	{
		lock (task)
		{
			if (task.Busy)
				throw new InvalidOperationException(UiText.aRI());
		}
		var dir = Path.Combine(Dir, task.Id);
		// Turn 0 or less restores the start of turn 1, the project before the task.
		var target = Snapshots.Read(SnapshotFile(dir, UiText.arV(), turn <= 0 ? 1 : turn))
			?? throw new InvalidOperationException(UiText.aSa());
		var last = Snapshots.Read(SnapshotFile(dir, UiText.arv(), task.Turn));
		// The current state is taken fresh, with the last end snapshot as the earlier snapshot, so
		// Restore compares against what is on disk now.
		var current = Snapshots.Take(task.Project, last, CancellationToken.None);
		// With a path only that file is restored; skipped files are reported back and on the note
		// card.
		var (restored, skipped) = Snapshots.Restore(target, current, path == null ? null : new[] { path });
		var after = Snapshots.Take(task.Project, current, CancellationToken.None);
		// The state after restoring replaces the latest end snapshot, so later diffs start from
		// the restored files.
		Snapshots.Save(after, SnapshotFile(dir, UiText.arv(), task.Turn));
		var baseline = Snapshots.Read(Path.Combine(dir, UiText.aSB()));
		var total = baseline == null ? new List<FileChange>() : Snapshots.Compare(baseline, after);
		lock (task)
		{
			var what = path ?? (turn > 0 ? $"{UiText.aSb()}{turn}" : UiText.aSC());
			var text = $"{UiText.aSc()}{what}{UiText.ZQ()}{restored}{UiText.mP()}{(restored == 1 ? UiText.Bp() : UiText.Gt())}{UiText.aSD()}"
				+ (skipped.Count <= 0 ? UiText.Ep() : $"{UiText.mQ()}{skipped.Count}{UiText.aSd()}");
			// The note card uses a different style when any file was skipped.
			AddItem(task, UiText.TZ(), new JsonObject { [UiText.gz()] = text, [UiText.Uf()] = skipped.Count > 0 ? UiText.GL() : UiText.cd() });
			task.Total = new JsonObject
			{
				[UiText.GP()] = total.Count,
				[UiText.Ts()] = total.Sum(c => c.Add),
				[UiText.ig()] = total.Sum(c => c.Del)
			};
			task.finishing = true;
			// Passed on with the next prompt by RunTurnAsync, so the agent knows its files changed
			// under it.
			task.AgentNote = $"{UiText.aSE()}{what}{UiText.mK()}{restored}{UiText.aSe()}";
		}
		JsonProcessHost? runner;
		lock (task)
		{
			runner = task.runner;
			task.runner = null;
		}
		// The agent is stopped because it holds the files' old state; the next turn starts a new
		// process.
		runner?.Dispose();
		ScheduleFlush(task);
		SaveTask(task);
		listChanged?.Invoke();
		return new JsonObject
		{
			[UiText.aSF()] = restored,
			[UiText.PQ()] = new JsonArray(skipped.Select(s => (JsonNode)s).ToArray())
		};
	}

	void OnSweep(object? state) => SweepIdle();

	/// <summary>Stops agents that have been idle for 10 minutes.</summary>
	void SweepIdle()
	{
		foreach (var task in Tasks)
		{
			JsonProcessHost? idle = null;
			lock (task)
			{
				// Idle means no turn runs and more than ten minutes have passed since the last
				// FinishTurn; the runner is detached under the lock and disposed outside it.
				if (!task.Busy && task.runner != null && DateTime.Now - task.lastActivity > TimeSpan.FromMinutes(10))
				{
					idle = task.runner;
					task.runner = null;
				}
			}
			idle?.Dispose();
		}
	}

	public void Dispose()
	{
		// The timer is stopped first so that SweepIdle cannot run while agents are being disposed.
		sweepTimer.Dispose();
		foreach (var task in Tasks)
		{
			JsonProcessHost? runner;
			lock (task)
			{
				runner = task.runner;
				task.runner = null;
			}
			runner?.Dispose();
			// Busy tasks are saved with the same state Restore uses for interrupted tasks.
			if (task.Busy)
			{
				lock (task)
					task.State = UiText.Sg();
				SaveTask(task);
			}
		}
	}

	/// <summary>
	/// Prefixes the first max lines with the marker and adds a fixed ending when more lines exist;
	/// 100 lines with max 80 give 80 lines plus the ending.
	/// </summary>
	internal static string PrefixLines(string? text, char marker, int max)
		=> string.Join(UiText.OB(), LineDiff.Split(text ?? UiText.Bp()).Take(max).Select(line => marker + line))
			+ (LineDiff.Split(text ?? UiText.Bp()).Length > max ? UiText.akr() : UiText.Bp());
}
