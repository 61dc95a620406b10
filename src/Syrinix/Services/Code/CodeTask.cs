using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Copilot;

namespace Syrinix.Services.Code;

/// <summary>Ein Code-Auftrag = eine eigene Agent-Sitzung. Läuft im Hintergrund;
/// <see cref="Items"/> ist die Nachrichten-Chronik des Auftrags.</summary>
public sealed class CodeTask
{
    public string Id { get; set; } = "";

    /// <summary>Aufgabentext als der Nutzer ihn sah (Wahlen/Anhänge aufgelöst).
    /// Kurz, für die Liste – nicht der volle Prompt.</summary>
    public string Title { get; set; } = "";
    public string Project { get; set; } = "";
    /// <summary>build | plan | debug</summary>
    public string Mode { get; set; } = Assets.UiText.rj();
    /// <summary>Multi-Turn-Sitzung >=1 Durchlauf bis Abbruch / leerer Prompt.</summary>
    public string SessionId { get; set; } = "";
    /// <summary>Mindestens ein Durchlauf ist reingesichert (Resume statt Bootstrap).</summary>
    public bool HasSession { get; set; }
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Updated { get; set; } = DateTime.Now;
    public string State { get; set; } = Assets.UiText.Sg();
    public string? Error { get; set; }
    public string? Device { get; set; }
    public int Turn { get; set; }
    public int Requests { get; set; }
    public long OutTokens { get; set; }
    public double Seconds { get; set; }
    public string? Model { get; set; }
    /// <summary>Laufende Gesamtbilanz als JSON – unabhängig von der Chronik-Länge
    /// (sonst würde eine weiter gekappte Liste Token-Summen verfälschen).</summary>
    public JsonObject? Total { get; set; }
    public List<JsonObject> Items { get; set; } = [];

    /// <summary>Notiz der Agent-App (z. B. Abbruch allgemeiner Vorschlag). Wird
    /// dem nächsten Durchlauf als einmalige Korrektur mitgegeben, im Chat als
    /// Systemblock gezeigt.</summary>
    public string? AgentNote { get; set; }

    /// <summary>
    /// Derived from State alone, so it is left out of JSON and a reloaded task reports busy from
    /// its saved State.
    /// </summary>
    [JsonIgnore]
    public bool Busy
    {
        get
        {
            string state = State;
            return state == Assets.UiText.bP()
                || state == Assets.UiText.aqx()
                || state == Assets.UiText.aqY();
        }
    }

    [JsonIgnore]
    public int Pending => pendingRequests.Count;

    [JsonIgnore]
    public string ProjectName
    {
        get
        {
            // Trailing separators are trimmed first, so "C:\proj\" yields "proj" rather than an
            // empty name. For an empty Project or a bare drive root nothing is left, and the whole
            // Project string is returned.
            string name = Path.GetFileName(Project.TrimEnd('\\', '/'));
            if (name == null || name.Length <= 0)
            {
                return Project;
            }
            return name;
        }
    }

    /// <summary>
    /// The runtime fields below are not saved and start at their defaults after a reload.
    /// </summary>
    [JsonIgnore]
    internal JsonProcessHost? runner;
    [JsonIgnore]
    internal string? lastStatus;
    [JsonIgnore]
    internal Stopwatch? elapsedTimer;
    [JsonIgnore]
    internal bool cancelRequested;
    [JsonIgnore]
    internal bool completed;
    [JsonIgnore]
    internal bool failed;
    [JsonIgnore]
    internal int retryCount;
    [JsonIgnore]
    internal bool finishing;
    /// <summary>
    /// Volatile, so a flag set on another thread is seen here without a lock.
    /// </summary>
    [JsonIgnore]
    internal volatile bool stopRequested;

    /// <summary>
    /// Readonly, so these collections are never replaced, only changed in place.
    /// </summary>
    [JsonIgnore]
    internal readonly Dictionary<string, (int, JsonObject, JsonArray, string)> pendingRequests = new();
    [JsonIgnore]
    internal readonly HashSet<int> activeTurnIds = new();
    [JsonIgnore]
    internal readonly Dictionary<int, StringBuilder> turnBuffers = new();
    [JsonIgnore]
    internal readonly Dictionary<string, Queue<int>> queuedTurnsByKey = new();
    [JsonIgnore]
    internal readonly Dictionary<string, int> requestCounts = new();
    [JsonIgnore]
    internal readonly HashSet<string> knownKeys = new();
    [JsonIgnore]
    internal readonly Dictionary<int, int> turnMap = new();
    [JsonIgnore]
    internal DateTime lastActivity = DateTime.Now;
    [JsonIgnore]
    internal int currentTurnIndex = -1;
}
