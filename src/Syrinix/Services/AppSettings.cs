using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syrinix.Services.Anywhere;

namespace Syrinix.Services;

/// <summary>
/// Persisted user settings.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Public getters and setters let System.Text.Json round-trip every property. A property
    /// missing from the saved file keeps the default given here.
    /// </summary>
    // "Auto", "Light" or "Dark": the one spelling App.OnStartup, Main's toggle, the Settings page and the page script use.
    public string Theme              { get; set; } = "Auto";
    /// <summary>Whether the program starts dark: "Dark", or "Auto" while the system is dark (App.OnStartup).</summary>
    public bool StartsDark(Func<bool> systemDark) => Theme == "Dark" || (Theme == "Auto" && systemDark());
    public int    FontSize            { get; set; } = 15;
    public string ChatWidth          { get; set; } = Assets.UiText.Qk();
    public string PromptStyle        { get; set; } = Assets.UiText.aIb();
    public string PromptFrom         { get; set; } = Assets.UiText.aIE();
    public string PromptTo           { get; set; } = Assets.UiText.aIe();
    public bool   PromptGradient     { get; set; } = true;
    public int    PromptAngle        { get; set; } = 135;
    public string SystemPrompt       { get; set; } = Assets.UiText.Bp();
    public int    MaxTokens          { get; set; } = 32768;
    public bool   Thinking           { get; set; } = false;
    public string ReasoningEffort    { get; set; } = Assets.UiText.Lq();
    public bool   EnterToSend        { get; set; } = true;
    public bool   ShowStats          { get; set; } = true;
    public bool   FollowUps          { get; set; } = true;
    public string Knowledge          { get; set; } = Assets.UiText.Bp();
    public SamplingOptions Sampling  { get; set; } = new();
    public bool   Refine             { get; set; } = false;

    // Web search settings.
    public string WebDepth           { get; set; } = Assets.UiText.EL();
    public bool   WebBrowser         { get; set; } = true;         // show the in-app viewport
    public int    WebTabs            { get; set; } = 6;            // max sources read

    // Model = the file (+ runtime engine) + how it runs (context size).
    public string ActiveModel        { get; set; } = Assets.UiText.Bp();
    /// <summary>
    /// This is empty by default, but it becomes null if the saved file stores null.
    /// </summary>
    public Dictionary<string, int> ContextSizes { get; set; } = new();
    public int    ContextSize        { get; set; } = 65536;
    public bool   AutoLoadModel      { get; set; } = false;
    public string StartupModel       { get; set; } = Assets.UiText.Bp();   // auto-load this model at startup
    /// <summary>
    /// This has no initializer, so it is null, not empty, on a fresh instance or when the saved
    /// file omits it. Readers must treat null the same as empty.
    /// </summary>
    public string ModelsDir { get; set; }                        // where downloaded model files live (empty = default Models/)
    /// <summary>
    /// This is also null until set, and null has to count as the empty auto-pick case.
    /// </summary>
    public string GpuUuid   { get; set; }                        // pinned card for the torch path; empty = auto-pick

    // Out-of-fit auto-download.
    public string AutoDownload         { get; set; } = Assets.UiText.qu();
    public int    DownloadConnections  { get; set; } = 6;        // parallel HTTP connections per file

    // Dev overrides for running the .py server directly: empty = use bundled paths.
    public string DevPython    { get; set; }
    /// <summary>
    /// Like DevPython, this is null unless set, and null must count as empty so the bundled paths
    /// are used.
    /// </summary>
    public string DevModelsDir { get; set; }

    // Local OpenAI-compatible API server. Off by default; loopback-only unless "expose on LAN" is on.
    // A key is pre-generated (ApiRequireKey below decides whether callers must present it).
    public bool   ApiEnabled    { get; set; } = false;
    public int    ApiPort       { get; set; } = 1234;
    public bool   ApiLan        { get; set; } = false;       // bind every interface (else 127.0.0.1)
    public bool   ApiRequireKey { get; set; } = false;       // demand the key as "Authorization: Bearer <key>"
    /// <summary>
    /// Each new instance draws a fresh key, including the one System.Text.Json builds before
    /// filling it. A saved key overwrites it, but a file without one gets a different key on every
    /// load until it is saved again. The key is the fixed prefix plus 20 random bytes written as 40
    /// lowercase hex characters.
    /// </summary>
    public string ApiKey        { get; set; } = NewApiKey();
    public bool   ApiCors       { get; set; } = true;        // Access-Control-Allow-Origin: * on API responses
    public bool   ApiLogBodies  { get; set; } = false;       // log each request's prompt text
    public bool   ApiGreedy     { get; set; } = true;

    /// <summary>A random 40-char hex key with a fixed prefix.</summary>
    public static string NewApiKey() => Assets.UiText.aiQ()
        + System.Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    // Remote control: drive this app from another PC or phone via a browser. Off by default.
    // Direct listens on the PC's own IP; a relay is an optional fallback when the LAN route is blocked.
    public bool   RemoteEnabled   { get; set; } = false;
    public bool   RemoteDirect    { get; set; } = true;      // local IP link; no third-party server
    /// <summary>
    /// This is distinct from ApiPort's 1234, so the API server and remote control can listen at the
    /// same time.
    /// </summary>
    public int    RemotePort      { get; set; } = 5090;
    public string RemoteRelay     { get; set; } = Assets.UiText.Bp();  // optional WebSocket relay URL when the LAN route is blocked
    public bool   RemoteKeepAwake { get; set; } = true;     // keep the PC awake while remote sessions are connected

    // Code workbench (agentic) that edits a local folder; projects are remembered as you pick them.
    public string       CodeFolder         { get; set; } = Assets.UiText.Bp();
    public string       CodeShell          { get; set; } = Assets.UiText.MF();
    public bool         CodeThinking       { get; set; } = true;
    public string       CodeSampling       { get; set; } = Assets.UiText.mO();
    public int          CodeFontSize       { get; set; } = 14;
    public bool         CodeSkipPermissions { get; set; }          // restart with --dangerously-skip-permissions. Off keeps the normal prompts.
    /// <summary>
    /// This starts empty rather than null, but a saved file that holds null for it loads as null.
    /// </summary>
    public List<string> CodeProjects       { get; set; } = new(); // recents — the "stored projects" dropdown

    // The switch-project tool's root: every folder directly under it is a sibling project.
    public string       CodeProjectsRoot   { get; set; } = Assets.UiText.Bp();

    // Open-anywhere launcher (Windows hotkey + on-screen ring).
    public bool                   AnywhereEnabled  { get; set; } = false;
    public string                 AnywhereHotkey   { get; set; } = Assets.UiText.Dt();
    public string                 AnywhereLanguage { get; set; } = Assets.UiText.Bp();
    public bool                   AnywhereScreen   { get; set; } = true;      // ring's camera button attaches a screenshot (default ON)
    /// <summary>
    /// This is empty by default, but it becomes null if the saved file stores null.
    /// </summary>
    public List<AnywhereAction>   AnywhereActions  { get; set; } = new();

    /// <summary>Start the copilot when the app opens. Off by default.</summary>
    public bool   CopilotEnabled       { get; set; } = false;
    public string CopilotLevel         { get; set; } = Assets.UiText.EL();
    public bool   CopilotBubble        { get; set; } = true;
    public string CopilotStyle         { get; set; } = Assets.UiText.FT();
    public bool   CopilotDeep          { get; set; } = true;
    public string CopilotLanguage      { get; set; } = Assets.UiText.cJ();
    public bool   CopilotPrefetch      { get; set; } = true;
    public int    CopilotHistoryDays   { get; set; } = 30;
    /// <summary>
    /// This is empty by default, but it becomes null if the saved file stores null.
    /// </summary>
    public List<string> CopilotExcluded { get; set; } = new();                  // apps Copilot never prompts on
    public string CopilotAbout         { get; set; } = Assets.UiText.Bp();      // freeform priorities

    public string AutopilotMode       { get; set; } = Assets.UiText.Ey();

    public string ResearchDepth       { get; set; } = Assets.UiText.aiq();
    public bool   ResearchKnowledge   { get; set; } = false;  // retrieve domain knowledge and cite it in the summary answer; false = the model's recall alone

    /// <summary>For migrating old settings files; not user-facing.</summary>
    public int SettingsVersion { get; set; } = 0;

    public bool FirstRunDone { get; set; } = false;
    public bool SidebarOpen  { get; set; } = true;
    /// <summary>Close minimizes to the system tray instead of exiting.</summary>
    public bool MinimizeToTray { get; set; } = true;
    /// <summary>One-time hint that close now minimizes to the tray.</summary>
    public bool TrayHintShown { get; set; } = false;
    /// <summary>
    /// Null means no width has been saved, which is distinct from any numeric size.
    /// </summary>
    public double? WindowWidth  { get; set; }
    /// <summary>
    /// Null means no height has been saved, as with WindowWidth.
    /// </summary>
    public double? WindowHeight { get; set; }
    public bool    WindowMaximized { get; set; } = false;
}
