/*
 * Runs a child process inside a job object and exchanges newline-delimited JSON objects with it
 * over redirected standard input and output. Start builds and launches the process, and
 * StartReaders must then be called to start two background threads. Output lines that parse as
 * JSON objects are raised through MessageReceived, and the most recent standard error text is kept
 * for ErrorTail. Outgoing messages all pass through TrySend, which takes a write lock and refuses
 * once the exit flag is set. The output thread sets that flag after standard output ends and then
 * raises Exited.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using static Assets.UiText;

namespace Copilot;

internal sealed class JsonProcessHost : IDisposable
{
    private readonly object writeLock = new();
    private readonly StringBuilder errorBuffer = new();
    public event Action<JsonObject>? MessageReceived;
    public event Action<int>? Exited;

    public int Pid => process.Id;
    public bool HasExited => Volatile.Read(ref exitedFlag) == 1;
    public string ErrorTail { get { lock (errorBuffer) return errorBuffer.ToString().Trim(); } }

    private readonly Process process;
    private readonly JobObject jobObject;
    private readonly StreamWriter stdinWriter;
    /// <summary>
    /// Holds 0 while running and 1 once exit is recorded. It is read with Volatile and set with
    /// Interlocked.Exchange, so Exited is raised at most once.
    /// </summary>
    private int exitedFlag;
    /// <summary>
    /// Incremented atomically for each request, so the first request's id suffix is 1.
    /// </summary>
    private int nextRequestId;
    private JsonProcessHost(Process startedProcess, JobObject job)
    {
        process = startedProcess;
        jobObject = job;
        // AutoFlush sends each WriteLine to the child at once, and the encoding writes no
        // byte-order mark ahead of the first message.
        stdinWriter = new StreamWriter(startedProcess.StandardInput.BaseStream, new UTF8Encoding(false))
        {
            AutoFlush = true,
            NewLine = OB()
        };
    }

    public static JsonProcessHost Start(string fileName, IEnumerable<string> arguments, string workingDirectory, IDictionary<string, string> environment)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        // For a file name with this suffix, a fixed executable in the system directory is launched
        // instead. It receives two fixed arguments, then the file name, then the caller's
        // arguments.
        if (fileName.EndsWith(aQn(), StringComparison.OrdinalIgnoreCase))
        {
            startInfo.FileName = Path.Combine(Environment.SystemDirectory, aQO());
            startInfo.ArgumentList.Add(aQo());
            startInfo.ArgumentList.Add(aQP());
            startInfo.ArgumentList.Add(fileName);
        }
        else
        {
            startInfo.FileName = fileName;
        }
        foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
        // Clearing first leaves the child with only the supplied variables instead of the
        // inherited environment.
        startInfo.Environment.Clear();
        foreach ((string key, string value) in environment) startInfo.Environment[key] = value;
        (Process startedProcess, JobObject job) = JobObject.StartInJob(startInfo);
        return new JsonProcessHost(startedProcess, job);
    }

    public void StartReaders()
    {
        new Thread(this.ReadOutputLoop) { IsBackground = true, Name = aQp() + process.Id }.Start();
        new Thread(this.ReadErrorLoop) { IsBackground = true, Name = aQQ() + process.Id }.Start();
    }

    private void ReadOutputLoop()
    {
        try
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                // Lines not starting with '{' are skipped without parsing. Lines that fail to
                // parse, or that parse to something other than an object, are dropped as well.
                if (line.Length == 0 || line[0] != '{')
                    continue;
                JsonObject? message;
                try { message = JsonNode.Parse(line) as JsonObject; }
                catch { continue; }
                if (message is null)
                    continue;
                // An exception from a subscriber is swallowed so that it cannot end the read loop.
                try { MessageReceived?.Invoke(message); }
                catch (Exception) { }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        // Reached when standard output closes or its stream fails. It waits up to three seconds so
        // an exit code can be read; otherwise -1 is reported.
        try { process.WaitForExit(3000); } catch { }
        int exitCode = -1;
        try { if (process.HasExited) exitCode = process.ExitCode; } catch { }
        if (Interlocked.Exchange(ref exitedFlag, 1) == 0)
            Exited?.Invoke(exitCode);
    }

    private void ReadErrorLoop()
    {
        try
        {
            char[] buffer = new char[4096];
            int count;
            while ((count = process.StandardError.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (errorBuffer)
                {
                    errorBuffer.Append(buffer, 0, count);
                    // Past 8192 characters, only the newest 4096 are kept. For example, at 9000
                    // characters the first 4904 are removed.
                    if (errorBuffer.Length > 8192)
                        errorBuffer.Remove(0, errorBuffer.Length - 4096);
                }
            }
        }
        catch { }
    }

    public bool TrySend(JsonObject message)
    {
        lock (writeLock)
        {
            // The lock keeps concurrent messages from interleaving and serializes writes with
            // Dispose. A write failure returns false instead of throwing.
            if (HasExited)
                return false;
            try { stdinWriter.WriteLine(message.ToJsonString(null)); return true; }
            catch (IOException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }
    }

    public void SendNotification(string text)
    {
        // The TrySend result is discarded here and in the other senders, so a message sent after
        // exit is silently dropped.
        this.TrySend(new JsonObject
        {
            [cv()] = Io(),
            [acn()] = new JsonObject
            {
                [lp()] = Io(),
                [aCM()] = text
            },
            [aQq()] = null,
            [aQR()] = Bp()
        });
    }

    public void SendRequest(string type, JsonObject? extra = null)
    {
        JsonObject payload = new JsonObject
        {
            [aQr()] = type
        };
        // Each extra value is deep-cloned because a JsonNode can have only one parent, which
        // leaves the caller's object untouched. Null values stay null.
        if (extra != null)
            foreach ((string key, JsonNode? value) in extra)
                payload[key] = value?.DeepClone();
        this.TrySend(new JsonObject
        {
            [cv()] = aQS(),
            [aQs()] = aQT() + Interlocked.Increment(ref nextRequestId),
            [aaV()] = payload
        });
    }

    public void SendCommand(string id, JsonObject data)
    {
        this.TrySend(new JsonObject
        {
            [cv()] = aQt(),
            [adU()] = new JsonObject
            {
                [aQr()] = aQU(),
                [aQs()] = id,
                [adU()] = data
            }
        });
    }

    public void SendCommandText(string id, string text)
    {
        this.TrySend(new JsonObject
        {
            [cv()] = aQt(),
            [adU()] = new JsonObject
            {
                [aQr()] = bo(),
                [aQs()] = id,
                [bo()] = text
            }
        });
    }

    public void Dispose()
    {
        // Closes stdin under the write lock so that no send is mid-write. The job object is then
        // disposed before the process handle.
        lock (writeLock)
        {
            try { stdinWriter.Dispose(); }
            catch { }
        }
        jobObject.Dispose();
        try { process.Dispose(); }
        catch { }
    }
}
