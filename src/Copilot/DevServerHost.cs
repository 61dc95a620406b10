/*
 * Runs local preview sites and relays preview requests to them. A session either serves files from
 * a folder inside the project through ServeStaticFile, or runs a command started via
 * JobObject.StartInJob. For a command, the output is logged and scanned for port numbers while
 * WaitForPortAsync polls loopback until a port accepts connections. ProxyRequestAsync forwards a
 * request to the session's port, or reads the file, may inject a script into the body, and returns
 * status, headers and a base64 body as JSON. Bodies over MaxChunkBytes are parked in pendingChunks
 * and read later through ReadResponseChunk. A timer stops idle sessions and drops stale parked
 * bodies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.StaticFiles;
using UiText = Assets.UiText;

namespace Copilot;

/// <summary>预览代理：管理本地站点进程（静态服务 / 自定义启动命令），并把预览请求
/// 经 HTTP 中转代发到其本机端口，把响应回传。</summary>
internal sealed class DevServerHost : IDisposable
{
	/// <summary>一个本地站点。</summary>
	internal sealed class Session
	{
		/// <summary>
		/// Twelve characters taken from a new Guid formatted with UiText.acg(); this id keys both
		/// sessions and detectedPorts.
		/// </summary>
		public string Id { get; } = Guid.NewGuid().ToString(UiText.acg()).Substring(0, 12);
		public string Project { get; init; } = UiText.Bp();
		public string Kind { get; init; } = UiText.aSO();
		public string? Root { get; init; }       // 静态
		public string? Command { get; init; }    // 命令
		/// <summary>
		/// Command sessions start at 0 and get a real value only when WaitForPortAsync finds an
		/// open port; SessionToJson reports 0 as null.
		/// </summary>
		public int Port { get; set; }                 // 0 = 探测中
		/// <summary>
		/// Starts as the value WaitForPortAsync treats as probing; later becomes the ready, error
		/// or stopped value assigned elsewhere in this class.
		/// </summary>
		public string State { get; set; } = UiText.bP();
		public string? Error { get; set; }
		public Process? process;
		public JobObject? pipes;
		/// <summary>
		/// Guarded by locking the builder itself, because stdout and stderr callbacks append from
		/// other threads while SessionToJson reads it.
		/// </summary>
		public readonly StringBuilder output = new();
		public DateTime Started { get; } = DateTime.Now;
		/// <summary>
		/// Refreshed by each ProxyRequestAsync call; CleanupExpired stops sessions whose value is
		/// more than 30 minutes old.
		/// </summary>
		public DateTime Used { get; set; } = DateTime.Now;
	}

	/// <summary>
	/// 6291456 is 6 * 1024 * 1024, the same size ReadResponseChunk uses for every following piece.
	/// </summary>
	public const int MaxChunkBytes = 6291456;

	public const string WebSocketShimScript = "<script>(function(){try{var W=window.WebSocket;function S(u){this.url=String(u);this.readyState=0;this.protocol='';this.extensions='';this.bufferedAmount=0;this.binaryType='blob';}S.CONNECTING=0;S.OPEN=1;S.CLOSING=2;S.CLOSED=3;S.prototype.send=function(){};S.prototype.close=function(){this.readyState=3};S.prototype.addEventListener=function(){};S.prototype.removeEventListener=function(){};S.prototype.dispatchEvent=function(){return true};window.WebSocket=function(u,p){var h;try{h=new URL(u,location.href).host}catch(e){h=''}if(h===location.host||/^(localhost|127\\.0\\.0\\.1)(:|$)/.test(h))return new S(u);return new W(u,p)};for(var k in W)try{window.WebSocket[k]=W[k]}catch(e){}window.WebSocket.prototype=W.prototype;if(window.Ai5090Preview){var B=function(b){if(b==null)return null;if(typeof b==='string')return btoa(unescape(encodeURIComponent(b)));if(b instanceof URLSearchParams)return btoa(b.toString());return null};var F=window.fetch;window.fetch=function(i,o){o=o||{};var b=B(o.body);if(b){o.headers=new Headers(o.headers||{});o.headers.set('x-5090-body',b)}return F.call(this,i,o)};var X=XMLHttpRequest.prototype.send;XMLHttpRequest.prototype.send=function(b){var e=B(b);if(e)this.setRequestHeader('x-5090-body',e);return X.call(this,b)}}}catch(e){}})();</script>";

	/// <summary>
	/// AppendOutput reads group 1 of each match as a candidate port number.
	/// </summary>
	private static readonly Regex portPattern = new Regex(UiText.asv(), RegexOptions.Compiled);

	/// <summary>
	/// Header names dropped in both directions by ProxyRequestAsync, compared case-insensitively.
	/// </summary>
	private static readonly HashSet<string> IgnoreHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		UiText.asW(),
		UiText.asw(),
		UiText.asX(),
		UiText.asx(),
		UiText.asY(),
		UiText.asy(),
		UiText.asZ(),
		UiText.nh(),
		UiText.asz(),
		UiText.aTA(),
		UiText.aTa(),
		UiText.aTB(),
		UiText.aTb()
	};

	private readonly ConcurrentDictionary<string, Session> sessions;
	/// <summary>
	/// Oversized response bodies keyed by chunk id, with the time they were parked so
	/// CleanupExpired can drop them after two minutes.
	/// </summary>
	private readonly ConcurrentDictionary<string, (byte[] Data, DateTime At)> pendingChunks;
	private readonly HttpClient http;
	private readonly FileExtensionContentTypeProvider contentTypes;
	private readonly Timer cleanupTimer;
	private Action<Session>? sessionChanged;
	/// <summary>
	/// Ports parsed from each command session's output, in first-seen order; each list is locked on
	/// itself when read or changed.
	/// </summary>
	private readonly ConcurrentDictionary<string, List<int>> detectedPorts;

	public DevServerHost()
	{
		sessions = new ConcurrentDictionary<string, Session>();
		pendingChunks = new ConcurrentDictionary<string, (byte[] Data, DateTime At)>();
		// Redirects are not followed and cookies are not stored, so 3xx responses and cookie
		// headers reach the caller as the site sent them; bodies are decompressed before being
		// returned.
		HttpClient client = new HttpClient(new SocketsHttpHandler
		{
			AutomaticDecompression = DecompressionMethods.All,
			AllowAutoRedirect = false,
			UseCookies = false,
			ConnectTimeout = TimeSpan.FromSeconds(5),
			PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30)
		});
		client.Timeout = TimeSpan.FromSeconds(90);
		http = client;
		contentTypes = new FileExtensionContentTypeProvider();
		detectedPorts = new ConcurrentDictionary<string, List<int>>();
		// Three extra extension-to-type mappings on top of the provider's defaults, used by
		// ServeStaticFile.
		contentTypes.Mappings[UiText.asi()] = UiText.asJ();
		contentTypes.Mappings[UiText.asj()] = UiText.asK();
		contentTypes.Mappings[UiText.ask()] = UiText.asL();
		// The first cleanup runs after 60 seconds, then every 60 seconds.
		cleanupTimer = new Timer(OnCleanupTimer, null, 60000, 60000);
	}

	/// <summary>
	/// Lock-free add: it combines the delegate read earlier and retries if another thread swapped
	/// the field before the CompareExchange.
	/// </summary>
	public void AddSessionChangedHandler(Action<Session> value)
	{
		Action<Session>? current = sessionChanged;
		Action<Session>? seen;
		do
		{
			seen = current;
			Action<Session> combined = (Action<Session>)Delegate.Combine(seen, value);
			current = Interlocked.CompareExchange(ref sessionChanged, combined, seen);
		}
		while (current != seen);
	}

	/// <summary>
	/// Same retry loop as AddSessionChangedHandler, removing instead; the field may end up null.
	/// </summary>
	public void RemoveSessionChangedHandler(Action<Session> value)
	{
		Action<Session>? current = sessionChanged;
		Action<Session>? seen;
		do
		{
			seen = current;
			Action<Session>? removed = (Action<Session>?)Delegate.Remove(seen, value);
			current = Interlocked.CompareExchange(ref sessionChanged, removed, seen);
		}
		while (current != seen);
	}

	/// <summary>
	/// Snapshot copy, so callers can enumerate while sessions are added or removed.
	/// </summary>
	public IReadOnlyCollection<Session> All => sessions.Values.ToList();

	public Session? FindSession(string id) => sessions.GetValueOrDefault(id);

	public static JsonObject SessionToJson(Session session)
	{
		string log;
		lock (session.output)
		{
			// Only the last 3000 characters are sent; for example, a 12000-character log yields
			// characters 9000 through 11999.
			log = session.output.Length > 3000 ? session.output.ToString(session.output.Length - 3000, 3000) : session.output.ToString();
		}
		return new JsonObject
		{
			[UiText.Ed()] = session.Id,
			[UiText.ani()] = session.Kind,
			[UiText.tC()] = session.State,
			[UiText.bo()] = session.Error,
			[UiText.asl()] = session.Port > 0 ? (JsonNode)session.Port : null,
			[UiText.aW()] = session.Command,
			[UiText.asM()] = log,
			[UiText.anJ()] = CodeTaskManager.ComputeProjectKey(session.Project)
		};
	}

	/// <summary>command 为空 = 静态服务，否则执行自定义启动命令。</summary>
	public Session StartSession(string project, string command, string? root)
	{
		// Any earlier session of the same project, compared case-insensitively, is stopped first,
		// so a new start replaces it.
		foreach (Session v in sessions.Values.Where(x => string.Equals(x.Project, project, StringComparison.OrdinalIgnoreCase)).ToList())
		{
			StopSession(v.Id);
		}
		if (string.IsNullOrWhiteSpace(command))
		{
			// The root comes from the explicit argument, else the subfolder ProjectInspector
			// resolves, else UiText.Bp(). GetFullPath collapses ".." segments before the
			// containment check below.
			string rootPath = Path.GetFullPath(Path.Combine(project, root ?? ProjectInspector.ResolveSubfolder(project) ?? UiText.Bp()));
			string projectPrefix = Path.EndsInDirectorySeparator(project) ? project : project + Path.DirectorySeparatorChar;
			// The separator-terminated prefix stops a sibling folder such as "proj2" from passing
			// as being inside "proj".
			if (!rootPath.Equals(project, StringComparison.OrdinalIgnoreCase) && !rootPath.StartsWith(projectPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(UiText.asm());
			Session staticSession = new()
			{
				Project = project,
				Kind = UiText.aSO(),
				Root = rootPath,
				State = UiText.BL()
			};
			// Static sessions are ready at once; no process is started and no change notification
			// is raised.
			sessions[staticSession.Id] = staticSession;
			return staticSession;
		}
		int port = PickFreePort();
		Session session = new()
		{
			Project = project,
			Kind = UiText.aSL(),
			Command = command.Trim(),
			Port = 0
		};
		// The session is registered before the process starts, so a failed start is still listed
		// with its error.
		sessions[session.Id] = session;
		Dictionary<string, string> env = AgentSessionManager.BuildEnvironment();
		// The picked port is passed to the child through its environment; WaitForPortAsync also
		// probes it as a fallback.
		env[UiText.asN()] = port.ToString();
		env[UiText.asn()] = UiText.ka();
		env[UiText.asO()] = UiText.Cc();
		env[UiText.aso()] = UiText.Kb();
		env[UiText.aQW()] = UiText.Kb();
		ProcessStartInfo startInfo = new()
		{
			FileName = Path.Combine(Environment.SystemDirectory, UiText.aQO()),
			UseShellExecute = false,
			CreateNoWindow = true,
			WorkingDirectory = project,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = true,
			StandardOutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
			StandardErrorEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
		};
		startInfo.ArgumentList.Add(UiText.aQo());
		startInfo.ArgumentList.Add(UiText.aQX());
		startInfo.ArgumentList.Add(UiText.aQP());
		startInfo.ArgumentList.Add(session.Command);
		// Cleared first so the child sees only the variables built above, not this process's own
		// environment.
		startInfo.Environment.Clear();
		foreach ((string k, string value) in env)
		{
			startInfo.Environment[k] = value;
		}
		try
		{
			var (process, job) = JobObject.StartInJob(startInfo);
			session.process = process;
			session.pipes = job;
			process.EnableRaisingEvents = true;
			process.OutputDataReceived += delegate (object s, DataReceivedEventArgs e)
			{
				AppendOutput(session, e.Data, port);
			};
			process.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e)
			{
				AppendOutput(session, e.Data, port);
			};
			process.Exited += delegate
			{
				// A session already set to the stopped value by StopSession exits quietly, without
				// being reported as an error.
				if (session.State == UiText.bq())
				{
					return;
				}
				session.State = UiText.bo();
				if (session.Error == null)
				{
					int? exitCode = TryGetExitCode(process);
					// Keeps any error recorded earlier and adds the exit code only when
					// TryGetExitCode can read it.
					session.Error = UiText.BnX() + (exitCode.HasValue ? UiText.arU() + exitCode.Value + UiText.pw() : UiText.Ep());
				}
				Action<Session>? handler = sessionChanged;
				if (handler != null)
				{
					handler(session);
				}
			};
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// Stdin is closed right away, so a command that reads input sees end-of-stream instead
			// of waiting.
			process.StandardInput.Close();
		}
		catch (Exception ex)
		{
			session.State = UiText.bo();
			session.Error = ex.Message;
			return session;
		}
		// Runs without being awaited; the caller gets the session while it is still probing and
		// learns of the outcome through sessionChanged.
		_ = WaitForPortAsync(session, port);
		return session;
	}

	/// <summary>进程的退出码（可能仍在运行、取不到）。</summary>
	private static int? TryGetExitCode(Process? p)
	{
		try
		{
			// ExitCode throws while the process is still running or has been disposed; the catch
			// turns that into null.
			return p?.ExitCode;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>把子进程输出累积到日志（截断保留末尾），并尝试从中解析监听端口（多个都记）。</summary>
	private void AppendOutput(Session session, string? line, int assignedPort)
	{
		if (line == null)
		{
			return;
		}
		// Matches of the UiText.aQx() pattern are removed before the line is logged or scanned for
		// ports.
		line = Regex.Replace(line, UiText.aQx(), UiText.Bp());
		lock (session.output)
		{
			session.output.Append(line).Append('\n');
			if (session.output.Length > 20000)
			{
				// When the log grows past 20000 characters, it is cut back to its last 12000; for
				// example, at 20050 the first 8050 characters are removed.
				session.output.Remove(0, session.output.Length - 12000);
			}
		}
		foreach (Match m in portPattern.Matches(line))
		{
			// Only values from 1 to 65535 are kept; a repeated port is not added twice.
			if (int.TryParse(m.Groups[1].Value, out var port) && port > 0 && port < 65536)
			{
				detectedPorts.AddOrUpdate(session.Id, (Func<string, List<int>>)((string _) => new List<int> { port }), (Func<string, List<int>, List<int>>)delegate (string _, List<int> list)
				{
					lock (list)
					{
						if (!list.Contains(port))
						{
							list.Add(port);
						}
					}
					return list;
				});
			}
		}
		// Raised for every output line, so handlers run on the process's reader threads.
		Action<Session>? handler = sessionChanged;
		if (handler != null)
		{
			handler(session);
		}
	}

	private async Task WaitForPortAsync(Session session, int assignedPort)
	{
		Stopwatch sw = Stopwatch.StartNew();
		// Loops for at most five minutes and only while the state is still probing; a stop or exit
		// ends the wait early.
		while (sw.Elapsed < TimeSpan.FromMinutes(5.0) && session.State == UiText.bP())
		{
			List<int> set = new List<int>();
			if (detectedPorts.TryGetValue(session.Id, out List<int>? list))
			{
				lock (list)
				{
					set.AddRange(list);
				}
			}
			// Ports found in the output are tried first, then the assigned port; Distinct avoids
			// probing the same port twice in one round.
			set.Add(assignedPort);
			using (IEnumerator<int> enumerator = set.Distinct().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					int value = enumerator.Current;
					if (await IsPortOpenAsync(value))
					{
						session.Port = value;
						session.State = UiText.BL();
						Action<Session>? handler = sessionChanged;
						if (handler != null)
						{
							handler(session);
						}
						return;
					}
				}
			}
			await Task.Delay(500);
		}
		// The timeout error is set only if the state is still probing, so a session that already
		// exited keeps its own error.
		if (session.State == UiText.bP())
		{
			session.State = UiText.bo();
			session.Error = UiText.BOb();
			Action<Session>? handler = sessionChanged;
			if (handler != null)
			{
				handler(session);
			}
		}
	}

	private static async Task<bool> IsPortOpenAsync(int port)
	{
		IPAddress[] array = new IPAddress[2]
		{
			IPAddress.Loopback,
			IPAddress.IPv6Loopback
		};
		// IPv4 loopback is tried first, then IPv6, each limited to 400 ms, so a closed port costs
		// about 0.8 s per round. Any exception counts as closed.
		foreach (IPAddress address in array)
		{
			try
			{
				using TcpClient client = new TcpClient(address.AddressFamily);
				using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(400);
				await client.ConnectAsync(address, port, cancellationTokenSource.Token);
				return true;
			}
			catch
			{
			}
		}
		return false;
	}

	private static int PickFreePort()
	{
		// Binding to port 0 makes the OS choose a free port; the listener is released so the child
		// can bind that port.
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	public void StopSession(string id)
	{
		// TryRemove makes repeated or concurrent stops of one id run the teardown only once.
		if (!sessions.TryRemove(id, out Session? session))
		{
			return;
		}
		// The state is set before disposal so the Exited handler sees it and does not report an
		// error.
		session.State = UiText.bq();
		session.pipes?.Dispose();
		try
		{
			session.process?.Dispose();
		}
		catch
		{
		}
		detectedPorts.TryRemove(id, out _);
		sessionChanged?.Invoke(session);
	}

	/// <summary>停掉某项目的所有站点。</summary>
	public void StopSessionsForProject(string project)
	{
		foreach (Session i in sessions.Values.Where(x => string.Equals(x.Project, project, StringComparison.OrdinalIgnoreCase)).ToList())
		{
			StopSession(i.Id);
		}
	}

	private void CleanupExpired()
	{
		// Sessions with no proxied request for 30 minutes are stopped; parked bodies older than
		// two minutes are dropped below.
		foreach (Session i in sessions.Values.Where(x => DateTime.Now - x.Used > TimeSpan.FromMinutes(30.0)).ToList())
		{
			StopSession(i.Id);
		}
		foreach (string key in pendingChunks.Where(((KeyValuePair<string, (byte[] Data, DateTime At)> x) => DateTime.Now - x.Value.At > TimeSpan.FromMinutes(2.0))).Select(((KeyValuePair<string, (byte[] Data, DateTime At)> x) => x.Key)).ToList())
		{
			pendingChunks.TryRemove(key, out _);
		}
	}

	public async Task<JsonObject> ProxyRequestAsync(string sessionId, string httpMethod, string path, JsonObject? headers, byte[]? body, CancellationToken cancellationToken)
	{
		Session session = FindSession(sessionId) ?? throw new KeyNotFoundException(UiText.Bnx());
		session.Used = DateTime.Now;
		// A path without a leading slash is prefixed with UiText.Hs().
		if (!path.StartsWith('/'))
		{
			path = UiText.Hs() + path;
		}
		JsonObject respHeaders = new JsonObject();
		byte[] bytes;
		int status;
		if (session.Kind == UiText.aSO())
		{
			var (statusCode, data) = ServeStaticFile(session, path, respHeaders);
			status = statusCode;
			bytes = data;
		}
		else
		{
			if (session.State != UiText.BL())
			{
				// Command sessions accept requests only in the ready state; otherwise the message
				// is the probing text or the session's error.
				throw new InvalidOperationException((session.State == UiText.bP()) ? UiText.Bny() : (session.Error ?? UiText.BnY()));
			}
			HttpMethod method = new HttpMethod(httpMethod.ToUpperInvariant());
			HttpRequestMessage req = new HttpRequestMessage(method, UiText.aFp() + session.Port + path);
			if (body != null && body.Length != 0)
			{
				req.Content = new ByteArrayContent(body);
			}
			foreach ((string k, JsonNode? v) in headers ?? new JsonObject())
			{
				if (IgnoreHeaders.Contains(k) || v == null)
				{
					continue;
				}
				string text = (string?)v ?? UiText.Bp();
				// Headers the request collection rejects, such as content headers, go to the
				// content; an empty body is created if there is none.
				if (!req.Headers.TryAddWithoutValidation(k, text))
				{
					if (req.Content == null)
					{
						req.Content = new ByteArrayContent(Array.Empty<byte>());
					}
					req.Content.Headers.TryAddWithoutValidation(k, text);
				}
			}
			// Host is overwritten with UiText.BnZ() plus the port, replacing any Host value the
			// caller sent.
			req.Headers.Host = UiText.BnZ() + session.Port;
			HttpResponseMessage resp;
			try
			{
				resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
			}
			catch (HttpRequestException)
			{
				// After a connection-level failure, one retry goes to the UiText.Bnz() base. The
				// retry reuses the original content and copies only request headers.
				req = CloneRequest(req, UiText.Bnz() + session.Port + path);
				resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
			}
			using (resp)
			{
				status = (int)resp.StatusCode;
				foreach (KeyValuePair<string, IEnumerable<string>> header in resp.Headers.Concat(resp.Content.Headers))
				{
					if (!IgnoreHeaders.Contains(header.Key) && !header.Key.Equals(UiText.BOA(), StringComparison.OrdinalIgnoreCase))
					{
						// Multiple values of one header are joined with UiText.lF(), and names are
						// lowercased so the content-type lookup below finds them.
						string value = string.Join(UiText.lF(), header.Value);
						if (header.Key.Equals(UiText.BHt(), StringComparison.OrdinalIgnoreCase))
						{
							value = Regex.Replace(value, UiText.BOa(), UiText.Bp());
						}
						respHeaders[header.Key.ToLowerInvariant()] = value;
					}
				}
				bytes = await resp.Content.ReadAsByteArrayAsync(cancellationToken);
			}
		}
		// Script injection depends only on the content-type header, so it applies to static files
		// and proxied responses alike.
		if (((string?)respHeaders[UiText.asR()])?.StartsWith(UiText.BOB(), StringComparison.OrdinalIgnoreCase) == true)
		{
			bytes = InjectScript(bytes);
		}
		JsonObject json = new JsonObject
		{
			[UiText.UD()] = status,
			[UiText.aqv()] = respHeaders,
			[UiText.aKB()] = bytes.Length
		};
		// Example: a 10,000,000-byte body returns its first 6,291,456 bytes plus a chunk id;
		// ReadResponseChunk at that offset returns the remaining 3,708,544 bytes and then drops
		// the entry.
		if (bytes.Length > MaxChunkBytes)
		{
			string chunkId = Guid.NewGuid().ToString(UiText.acg()).Substring(0, 12);
			pendingChunks[chunkId] = (bytes, DateTime.Now);
			json[UiText.xa()] = Convert.ToBase64String(bytes, 0, MaxChunkBytes);
			json[UiText.aMJ()] = chunkId;
		}
		else
		{
			json[UiText.xa()] = Convert.ToBase64String(bytes);
		}
		return json;
	}

	private static HttpRequestMessage CloneRequest(HttpRequestMessage old, string url)
	{
		HttpRequestMessage req = new HttpRequestMessage(old.Method, url)
		{
			Content = old.Content
		};
		foreach (KeyValuePair<string, IEnumerable<string>> header in old.Headers)
		{
			req.Headers.TryAddWithoutValidation(header.Key, header.Value);
		}
		return req;
	}

	public JsonObject ReadResponseChunk(string taskId, long offset)
	{
		if (!pendingChunks.TryGetValue(taskId, out var value))
		{
			throw new KeyNotFoundException(UiText.asP());
		}
		// The cast is safe because the result never exceeds 6 MiB.
		int chunkLength = (int)Math.Min(6 * 1024 * 1024, value.Data.Length - offset);
		// A negative offset, or one at or past the end (chunkLength <= 0), is rejected here, before any
		// bytes are read.
		if (offset < 0 || chunkLength <= 0)
		{
			throw new InvalidDataException(UiText.asp());
		}
		JsonObject jsonObject = new JsonObject
		{
			[UiText.xa()] = Convert.ToBase64String(value.Data, (int)offset, chunkLength)
		};
		// A chunk id is returned only while bytes remain; the last read removes the parked body.
		if (offset + chunkLength < value.Data.Length)
		{
			jsonObject[UiText.aMJ()] = taskId;
		}else{
		pendingChunks.TryRemove(taskId, out _);}
		return jsonObject;
	}

	/// <summary>读取文件 → (状态, 内容字节)，并写入响应头。负责安全的路径规范化与静态服务。</summary>
	private (int Status, byte[] Data) ServeStaticFile(Session session, string path, JsonObject headers)
	{
		int cut = path.IndexOfAny(new char[2]
		{
			'?',
			'#'
		});
		string pathPart = path;
		if (cut >= 0)
		{
			pathPart = path.Substring(0, cut);
		}
		// Query and fragment are cut off, percent-escapes decoded, and slashes turned into
		// backslashes; for example, "/a/b%20c.js?v=1" becomes "a\b c.js".
		string relative = Uri.UnescapeDataString(pathPart).TrimStart('/').Replace('/', '\\');
		string root = session.Root!;
		string file = Path.GetFullPath(Path.Combine(root, relative));
		string rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
		// The check runs on the resolved full path, so ".." segments that leave the root get a 403
		// response.
		if (!file.Equals(root, StringComparison.OrdinalIgnoreCase) && !file.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
		{
			return TextResponse(headers, 403, UiText.asQ());
		}
		if (Directory.Exists(file))
		{
			file = Path.Combine(file, UiText.ash());
		}
		string? contentType;
		if (!File.Exists(file))
		{
			string fallback = Path.Combine(root, UiText.ash());
			// A missing path with no extension falls back to the UiText.ash() file at the root;
			// any other missing path gets a 404 response.
			if (Path.GetExtension(file).Length == 0 && File.Exists(fallback))
			{
				file = fallback;
			}
			else
			{
				return TextResponse(headers, 404, UiText.asq() + path);
			}
		}
		// Known types get the UiText.ass() suffix when they start with UiText.asS() or contain
		// UiText.aEP(); unknown extensions get UiText.asr().
		headers[UiText.asR()] = (contentTypes.TryGetContentType(file, out contentType) ? (contentType + (contentType.StartsWith(UiText.asS()) || contentType.Contains(UiText.aEP()) ? UiText.ass() : UiText.Bp())) : UiText.asr());
		headers[UiText.asT()] = UiText.ast();
		// The whole file is read into memory; large files then take the chunking path in
		// ProxyRequestAsync.
		return (200, File.ReadAllBytes(file));
	}

	private static (int Status, byte[] Data) TextResponse(JsonObject headers, int status, string msg)
	{
		headers[UiText.asR()] = UiText.asU();
		return (status, Encoding.UTF8.GetBytes(msg));
	}

	/// <summary>在响应体中匹配到的位置之后插入脚本，匹配不到则插在开头。</summary>
	private static byte[] InjectScript(byte[] data)
	{
		string text = Encoding.UTF8.GetString(data);
		Match match = Regex.Match(text, UiText.asu(), RegexOptions.IgnoreCase);
		// The body is decoded and re-encoded as UTF-8, so the output length can differ from the
		// input even apart from the inserted script.
		text = (match.Success ? text.Insert(match.Index + match.Length, UiText.asV()) : (UiText.asV() + text));
		return Encoding.UTF8.GetBytes(text);
	}

	public void Dispose()
	{
		// The timer is disposed first so a cleanup pass does not run while sessions are being
		// stopped.
		cleanupTimer.Dispose();
		foreach (string key in sessions.Keys.ToList())
		{
			StopSession(key);
		}
		http.Dispose();
	}

	private void OnCleanupTimer(object? state)
	{
		CleanupExpired();
	}
}
