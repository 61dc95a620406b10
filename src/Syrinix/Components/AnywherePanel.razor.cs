using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syrinix.Services;
using Syrinix.Services.Anywhere;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Str = Assets.UiText;

namespace Syrinix.Components;

/// <summary>Anywhere inside the panel: shows selection + verbs, runs on demand.</summary>
public class AnywherePanel : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework fills these injected services before OnInitialized runs, so the null!
    /// initialisers are never read as null by the code here.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private ChatStore Store { get; set; } = null!;
    [Inject] private SettingsService Cfg { get; set; } = null!;
    [Inject] private EngineHost Engine { get; set; } = null!;
    [Inject] private LicenseManager License { get; set; } = null!;
    [Inject] private AnywhereController Any { get; set; } = null!;

    /// <summary>
    /// Read fresh on every access and may be null when no capture is open; methods copy it into a
    /// local first so one call works against a single session.
    /// </summary>
    private AnywhereSession? S => Any.Session;

    /// <summary>
    /// The unlimited check comes first and short-circuits, so usage is only queried for limited
    /// licences; it is true only when the feature is limited and its usage reports Exhausted.
    /// </summary>
    private bool OutOfActions => !License.IsFeatureUnlimited(AppFeature.Anywhere) && License.GetFeatureUsage(AppFeature.Anywhere).Exhausted;

    /// <summary>Suggestion icon.</summary>
    private static string Glyph(Suggestion k) => k.Info.Icon;

    /// <summary>Which ideas to show: none while a suggestion or an autopilot run is active.</summary>
    private List<Suggestion> Cards(AnywhereSession s)
    {
        // The idea cards are hidden while a suggestion is active or an autopilot run exists,
        // matching the render precedence where those views replace the capture view.
        var a = s.Analysis;
        if (a == null || s.Active != null || s.Autopilot != null) return new();
        // At most four cards, so their numbers run 1 to 4 and the verb numbers begin right after,
        // at Cards(s).Count + 1.
        return a.Suggestions.Take(4).ToList();
    }

    /// <summary>Lowercases the first letter.</summary>
    private static string Lowercase(string s) =>
        s.Length > 1 ? char.ToLowerInvariant(s[0]) + s.Substring(1) : s;

    /// <summary>
    /// Last dark flag returned by the theme script call; OnUi compares against it so the theme is
    /// only reapplied when the UI state's dark flag actually changes.
    /// </summary>
    private bool darkActive;
    /// <summary>
    /// Captured from the instruction input in ModeBar and used as the focus target in
    /// OnAfterRenderAsync.
    /// </summary>
    private ElementReference input;
    /// <summary>
    /// Created on first render and handed to script so the host can call the JSInvokable methods
    /// below; disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<AnywherePanel>? selfRef;
    /// <summary>
    /// One-shot request to focus the instruction input; it is honoured after the next render
    /// because the element reference is only valid once rendered.
    /// </summary>
    private bool focusInput;
    /// <summary>
    /// Starts null so the first comparison with Any.Glass differs and the glass call runs once a
    /// session exists.
    /// </summary>
    private bool? glassApplied;
    private string instruction = Str.Bp();   // the user's own instruction, editable
    private string reply = Str.Bp();         // the answer to an autopilot question
    private bool showMemory;                 // "what does the agent remember?" for the situation

    /// <summary>
    /// Every handler added here is matched by a removal in Dispose, so the panel stops re-rendering
    /// once it is torn down.
    /// </summary>
    protected override void OnInitialized()
    {
        Any.AddStateChanged(OnChange);
        Any.AddModeChanged(OnModeChanged);
        Any.Copilot.A(OnChange);
        Engine.Changed += OnChange;
        License.AddStateChangedHandler(OnChange);
        Cfg.Changed += OnCfg;
        Ui.Changed += OnUi;
    }

    /// <summary>
    /// Service events may be raised outside the renderer's context, so each handler goes through
    /// InvokeAsync before touching component state or rendering.
    /// </summary>
    private void OnChange() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// A mode change clears the typed text and requests focus instead of only re-rendering.
    /// </summary>
    private void OnModeChanged() => InvokeAsync(ResetInput);
    private void OnCfg() => InvokeAsync(ApplyTheme);
    /// <summary>
    /// Filters the frequent UI change event down to a real dark/light flip before making the script
    /// call.
    /// </summary>
    private void OnUi() { if (Ui.DarkActive != darkActive) InvokeAsync(ApplyTheme); }

    /// <summary>
    /// Applies theme and font size through script and uses the returned dark flag twice: stored for
    /// OnUi's comparison and passed to SetKeepOpen.
    /// </summary>
    private async Task ApplyTheme()
    {
        try
        {
            // The trailing true is passed as is; a JSDisconnectedException, raised when the script
            // side is no longer connected, is swallowed so a closing window does not fault the
            // render loop.
            var dark = await JS.InvokeAsync<bool>(Str.Bdd(), Cfg.Value.Theme, Cfg.Value.FontSize, true);
            darkActive = dark;
            Any.SetKeepOpen(dark);
        }
        catch (JSDisconnectedException) { }
    }

    /// <summary>
    /// Runs after every render; the first render wires the script bridge, and later renders only
    /// push glass changes and pending focus.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The reference must exist before registering with script, and the theme is applied
            // only after registration.
            selfRef = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync(Str.Bfb(), selfRef);
            await ApplyTheme();
        }

        // Window glass — but not while there is nothing to attach.
        if (Any.Glass != glassApplied && S != null)
        {
            glassApplied = Any.Glass;
            try { await JS.InvokeVoidAsync(Str.BfC(), glassApplied); } catch { }
        }

        if (focusInput)
        {
            // The flag is cleared before the call so a failing focus attempt does not repeat on
            // every later render.
            focusInput = false;
            try { await JS.InvokeVoidAsync(Str.Bfc(), input); } catch { }
        }
    }

    /// <summary>Shortened selection for the header.</summary>
    private static string Collapse(string s)
    {
        // Trims first, then cuts to 600 characters plus the Str.Gu() suffix; a 1,000-character
        // selection shows its first 600 characters and the suffix, while exactly 600 characters
        // stay unchanged.
        var t = s.Trim();
        return t.Length <= 600 ? t : t[..600] + Str.Gu();
    }

    /// <summary>How many words — a compact count instead of printing a passage in the header.</summary>
    private static string Words(string s)
    {
        // A null separator array splits on whitespace and RemoveEmptyEntries drops the gaps, so "
        // one   two " counts 2; a count of 1 uses its own text, and every other count, including
        // 0, uses the number formatted with Str.bE() plus a suffix.
        int n = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        return n == 1 ? Str.Sa() : n.ToString(Str.bE()) + Str.SA();
    }

    /// <summary>The placeholder sentence of the instruction field.</summary>
    private string StepText(AnywhereSession s)
    {
        // The checks are ordered and the first match wins: the two mode checks, then agents, then
        // a finished rewrite, then a selection, then a known profile, then the default text.
        if (s.Mode == Str.SB()) return Str.SC() + s.AppName + Str.Sc();
        if (s.Mode == Str.Sb()) return Str.SD();
        if (s.Agents.Count > 0)
            return s.Agent is { Finished: false } ? Str.SG() : Str.Sf();
        if (s.Status == Str.BP() && s.ResultIsRewrite) return Str.SF();
        if (s.Selection != null) return Str.Se();
        // Null-conditional chain, so a missing Context, Deep or Profile all lead to the default
        // text.
        var profile = s.Context?.Deep?.Profile;
        return profile != null ? Str.bD() + profile.Name + Str.SE() : Str.Sd();
    }

    /// <summary>The mode icons only swap the mode — the verbs recompute on the new one.</summary>
    private void SetMode(string mode)
    {
        // Only the mode and focus change here; nothing runs, and the verb list is rebuilt from the
        // session on the next render.
        var s = S;
        if (s == null) return;
        s.Mode = mode;
        focusInput = true;
    }

    /// <summary>
    /// Toggles the memory list under the situation card; ResetInput turns it off again on a mode
    /// change.
    /// </summary>
    private void ToggleMemory() { showMemory = !showMemory; }

    /// <summary>The verbs offered for the current capture.</summary>
    private List<AnywhereVerb> AgentVerbSeq(AnywhereSession s)
    {
        // The list order is the order of the numbers and of the digit keys: the built verbs when
        // there is a selection, only the rewrite verb for a screenshot without a selection, and an
        // empty list when there is neither.
        var seq = new List<AnywhereVerb>();
        if (s.Selection != null) seq.AddRange(Any.BuildVerbs());
        if (s.Screenshot != null && s.Selection == null) seq.Add(AnywhereController.RewriteVerb);
        return seq;
    }

    // ---------------------------------------------------------------------
    //  Verbs
    // ---------------------------------------------------------------------

    private async Task Pick(Suggestion suggestion)
    {
        // The run is awaited first; focus then goes back to the input unless the output is one of
        // the two kinds that SuggestionCard treats as data and renders through CopilotData.
        await Any.ExecuteSuggestionAsync(suggestion);
        var output = suggestion.Info.Output;
        if (output != Str.Gg() && output != Str.BQ())
            focusInput = true;
    }

    /// <summary>Runs a suggestion again from scratch.</summary>
    private async Task Suggest(Suggestion suggestion)
    {
        // Status, result, prepared flag and work are reset before executing again, so the run
        // starts from the state of a suggestion that has not been executed yet.
        suggestion.Status = Str.axi();    // back to waiting
        suggestion.Result = Str.Bp();
        suggestion.Prepared = false;
        suggestion.Work = null;
        await Any.ExecuteSuggestionAsync(suggestion);
    }

    private async Task Insert(Suggestion suggestion)
    {
        // The null second argument is what both Enter and the primary card button use; the card's
        // secondary button passes Str.axJ() instead.
        await Any.ApplySuggestionAsync(suggestion, null);
    }

    /// <summary>One entry point for any verb; the typed instruction only goes along with the rewrite verb.</summary>
    private async Task Act(AnywhereVerb verb)
    {
        // The field is copied and then cleared before awaiting, so the input empties right away
        // and text typed during the run is not overwritten afterwards.
        var instruction = this.instruction;
        this.instruction = Str.Bp();
        // Clearing Active matters because the render shows an active suggestion before the verb
        // result.
        var s = S; if (s != null) s.Active = null;
        // The typed instruction goes along only with the rewrite verb and only when it is not
        // blank; with "  " in the box, or with any other verb, null is passed.
        await Any.RunVerbAsync(verb, verb.Id == AnywhereController.RewriteVerb.Id && instruction.Trim().Length > 0 ? instruction : null);
        focusInput = true;
    }

    /// <summary>The free-text instruction as its own run.</summary>
    private async Task StartInstruction()
    {
        // Blank text returns early and leaves the field as it is; otherwise the text runs as an
        // instruction with no verb.
        var text = instruction.Trim();
        if (text.Length == 0) return;
        instruction = Str.Bp();
        await Any.RunVerbAsync(null, text);
        focusInput = true;
    }

    /// <summary>
    /// Moves the session back to Str.Sg(), the status in which BuildRenderTree shows the verb list
    /// and skips VerbCard, and drops result and error.
    /// </summary>
    private void Dismiss()
    {
        var s = S;
        if (s != null)
        {
            s.Status = Str.Sg();
            s.Result = Str.Bp();
            s.Error = null;
        }
        focusInput = true;
        // StateHasChanged is called directly because this path changes the session without going
        // through the controller.
        StateHasChanged();
    }

    /// <summary>
    /// Re-runs the last verb or instruction; the instruction text is passed only when there was no
    /// verb, mirroring how Act and StartInstruction started the run.
    /// </summary>
    private async Task Rerun()
    {
        var s = S;
        if (s == null) return;
        var verb = s.Verb;
        var text = s.Instruction;
        // When the recorded source is a different object from the current selection, the selection
        // is put back to it so the rerun sees the original input again.
        if (s.Source != null && !ReferenceEquals(s.Source, s.Selection))
            s.Selection = s.Source;
        s.Status = Str.Sg();
        s.Result = Str.Bp();
        await Any.RunVerbAsync(verb, verb is null ? text : null);
    }

    /// <summary>
    /// Dropping the run lets the normal capture view render again, and the mode switches to
    /// Str.SB().
    /// </summary>
    private void LeaveAutopilot()
    {
        var s = S;
        if (s == null) return;
        s.Autopilot = null;
        s.Mode = Str.SB();
        focusInput = true;
    }

    /// <summary>
    /// Only the Str.cK() key submits, the same key value that HandleKey uses for its confirm
    /// actions.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == Str.cK())
            await SubmitReply();
    }

    /// <summary>
    /// Synchronous work wrapped in a Task so it fits the click EventCallback; a blank reply is
    /// ignored and the field keeps its whitespace.
    /// </summary>
    private Task SubmitReply()
    {
        var text = reply.Trim();
        if (text.Length == 0) return Task.CompletedTask;
        reply = Str.Bp();
        Any.SubmitAutopilotDecision(text);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The replace flag is forwarded as given; VerbCard passes true, false, or whether the session
    /// has no Source.
    /// </summary>
    private async Task Accept(bool replace)
    {
        await Any.ApplyResultAsync(replace);
    }

    private async Task CopyAndClose()
    {
        // The panel closes only when the copy reports success, and the session error is cleared
        // just before closing; on false the panel stays open.
        if (await Any.CopyLastAnswerAsync())
        {
            var s = S;
            if (s != null) s.Error = null;
            Any.Close();
        }
    }

    /// <summary>
    /// The chat store and UI state are handed to the controller, which does the saving.
    /// </summary>
    private void SaveChat() => Any.SaveAsConversation(Store, Ui);

    /// <summary>
    /// The panel closes first, then the licence view opens with the exhausted-usage message only
    /// when the allowance is used up (null otherwise), and finally the main window is reopened if
    /// one is current.
    /// </summary>
    private void Upgrade()
    {
        Any.Close();
        Ui.OpenLicense(OutOfActions ? License.BuildFeatureExhaustedMessage(AppFeature.Anywhere, License.GetFeatureUsage(AppFeature.Anywhere)) : null);
        MainWindow.Current?.Reopen();
    }

    /// <summary>
    /// Called through OnModeChanged, so both text fields and the memory toggle start fresh for the
    /// new mode.
    /// </summary>
    private void ResetInput()
    {
        instruction = Str.Bp();
        reply = Str.Bp();
        showMemory = false;
        focusInput = true;
        StateHasChanged();
    }

    /// <summary>Callback from the WebView2 host with the panel's fit height in CSS pixels.</summary>
    [JSInvokable]
    public void Fit(double height) => Any.ResizeBubble(height);

    /// <summary>
    /// Called from script; passes true to SetBubbleVisibility.
    /// </summary>
    [JSInvokable]
    public void WidePanel() => Any.SetBubbleVisibility(true);

    /// <summary>
    /// The string returned by the controller goes back to the calling script unchanged.
    /// </summary>
    [JSInvokable]
    public string ExportTable(string kind, string title, string[][] rows) => Any.RunNativeCommand(kind, title, rows);

    /// <summary>Keyboard shortcuts forwarded from the host.</summary>
    [JSInvokable]
    public Task Key(string key, bool inputEmpty) => InvokeAsync(() => HandleKey(key, inputEmpty));

    /// <summary>
    /// Each key press triggers at most one action, chosen by an ordered chain, and the panel
    /// re-renders at the end whatever happened.
    /// </summary>
    private async Task HandleKey(string key, bool inputEmpty)
    {
        var s = S;
        if (s == null) return;

        // Priority for the Str.IN() key: cancel a running agent, else reset finished agents, else
        // clear an active suggestion that is not in Str.BM(), else cancel an unfinished autopilot,
        // else close; an active suggestion in Str.BM() with no autopilot therefore closes the
        // panel.
        if (key == Str.IN())
        {
            if (s.Agent is { Finished: false } && s.Autopilot == null) Any.CancelSession();
            else if (s.Agents.Count > 0 && s.Autopilot == null) Any.ResetAgents();
            else if (s.Active != null && s.Active.Status != Str.BM()) Any.ClearActive();
            else if (s.Autopilot is { Finished: false }) Any.CancelAutopilot();
            else Any.Close();
        }
        else if (key == Str.cK())
        {
            // With an autopilot run the key only answers a Str.rC() prompt with Str.td(), the same
            // value the card's first button sends, or closes a finished run; otherwise it does
            // nothing.
            if (s.Autopilot is { } run)
            {
                if (run.Status == Str.rC()) Any.SubmitAutopilotDecision(Str.td());
                else if (run.Finished) Any.Close();
            }
            else if (s.Agent != null && s.Agent.Status == Str.rC() && inputEmpty)
            {
                // A pending agent decision is answered only when the input is empty, so typed text
                // still goes to the later instruction branch.
                Any.CompleteAgentDecision(Str.lU());
            }
            else if (s.Agents.Count > 0 && inputEmpty)
            {
            }
            else if (s.Active is { } active)
            {
                // For a finished active suggestion the key follows the card's primary button:
                // insert for output Str.gz() when a target window exists and it is not a terminal,
                // nothing for the two data kinds, copy and close for the listed kinds, otherwise
                // close.
                if (active.Status == Str.BP() && active.Result.Length > 0)
                {
                    var output = active.Info.Output;
                    // Output Str.gz() without a usable target is not lost: it also appears in the
                    // copy list two branches below and is copied instead.
                    if (output == Str.gz() && s.Target != IntPtr.Zero && !s.Terminal)
                        await Insert(active);
                    else if (output == Str.Gg() || output == Str.BQ())
                    {
                    }
                    else if (output == Str.ay() || output == Str.aZ() || output == Str.gz() || output == Str.aW())
                        await CopyAndClose();
                    else
                        Any.Close();
                }
                else if (active.Status == Str.rC())
                {
                    // A suggestion waiting in Str.rC() runs its command, as the card's first
                    // button does.
                    await Any.RunCommandAsync(active);
                }
            }
            else if (!inputEmpty)
            {
                // Typed text wins over a finished result, so the key starts a new instruction run
                // when the input is not empty.
                await StartInstruction();
            }
            else if (s.Status == Str.BP() && s.Result.Length > 0)
            {
                // A finished rewrite is accepted with replace set; any other finished result is
                // copied and the panel closes.
                if (s.ResultIsRewrite) await Accept(true);
                else await CopyAndClose();
            }
            else if (s.Status == Str.Sg())
            {
                // In status Str.Sg() with nothing else pending, the key picks the first idea card
                // if there is one.
                var first = Cards(s).FirstOrDefault();
                if (first != null) await Pick(first);
            }
        }
        else if (inputEmpty && key.Length == 1 && char.IsDigit(key[0]) && key[0] != '0')
        {
            // Shortcuts work in status Str.Sg() or Str.bo(), and only while no suggestion is
            // active and no autopilot run exists.
            bool idle = s.Status == Str.Sg() || s.Status == Str.bo();
            if (idle && s.Active == null && s.Autopilot == null)
            {
                // Maps the key to a zero-based slot: with two cards, "3" gives index 2, which is
                // past the cards and selects verbs[0], the verb rendered with badge 3.
                int index = key[0] - '1';
                var cards = Cards(s);
                if (index < cards.Count)
                {
                    await Pick(cards[index]);
                }
                else
                {
                    var verbs = AgentVerbSeq(s);
                    if (index - cards.Count < verbs.Count)
                        await Act(verbs[index - cards.Count]);
                }
            }
        }
        // The explicit render covers branches that change state without a controller event, and is
        // harmless when one already arrived.
        StateHasChanged();
    }

    /// <summary>
    /// Removes the handlers in the same order they were added; disposing selfRef stops further
    /// calls from script into this instance.
    /// </summary>
    public void Dispose()
    {
        Any.RemoveStateChanged(OnChange);
        Any.RemoveModeChanged(OnModeChanged);
        Any.Copilot.a(OnChange);
        Engine.Changed -= OnChange;
        License.RemoveStateChangedHandler(OnChange);
        Cfg.Changed -= OnCfg;
        Ui.Changed -= OnUi;
        selfRef?.Dispose();
    }

    // ---------------------------------------------------------------------
    //  Layout
    // ---------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hand-built render tree: each call site has a fixed sequence number that Blazor's diffing
        // uses to match frames between renders, so new calls need their own literal numbers, and
        // loops reuse the same numbers for every item.
        builder.OpenElement(0, Str.bR());
        builder.AddAttribute(1, Str.br(), Str.SH());
        builder.OpenElement(2, Str.bR());
        builder.AddAttribute(3, Str.br(), Str.Sh());
        // Clicking the header hides the window; elements inside it that must not trigger this stop
        // propagation of the same event.
        builder.AddAttribute(4, Str.SI(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.HideWindow));
        builder.OpenComponent<Logo>(5);
        builder.AddComponentParameter(6, Str.@is(), Str.mI());
        builder.AddComponentParameter(7, Str.bZ(), 24);
        builder.AddComponentParameter(8, Str.ev(), Str.Si());
        builder.CloseComponent();
        builder.AddMarkupContent(9, Str.Ce());
        builder.AddMarkupContent(10, Str.SJ());
        // The app name is shown only when a session exists.
        var header = S;
        if (header != null)
        {
            builder.OpenElement(11, Str.bw());
            builder.AddAttribute(12, Str.br(), Str.Sj());
            builder.AddAttribute(13, Str.bv(), Str.SK());
            builder.AddContent(14, header.AppName);
            builder.CloseElement();
        }
        builder.AddMarkupContent(15, Str.Da());
        // The status badge is shown only when the setting is on; its class gets Str.dy() when the
        // status equals Str.cz(), and its tooltip shows the raw status.
        if (Cfg.Value.CopilotEnabled)
        {
            builder.OpenElement(16, Str.bw());
            builder.AddAttribute(17, Str.br(), Str.Sk() + (Any.Copilot.Status == Str.cz() ? Str.dy() : Str.Bp()));
            builder.AddAttribute(18, Str.bv(), Str.BS() + Any.Copilot.Status);
            builder.AddMarkupContent(19, Str.SL());
            builder.CloseElement();
        }
        builder.OpenElement(20, Str.bw());
        // Stops the click from reaching the header's hide handler, so using the allowance widget
        // does not hide the window.
        builder.AddEventStopPropagationAttribute(21, Str.SI(), true);
        builder.OpenComponent<Allowance>(22);
        builder.AddComponentParameter(23, Str.cN(), AppFeature.Anywhere);
        builder.AddComponentParameter(24, Str.nS(), true);
        builder.AddComponentParameter(25, Str.Sl(), EventCallback.Factory.Create(this, Upgrade));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(26, Str.Ce());
        builder.OpenElement(27, Str.bt());
        builder.AddAttribute(28, Str.br(), Str.dD());
        builder.AddAttribute(29, Str.bv(), Str.SM());
        // Same propagation stop as the allowance, so closing does not also trigger the header's
        // hide handler.
        builder.AddEventStopPropagationAttribute(30, Str.SI(), true);
        builder.AddAttribute(31, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.Close));
        builder.OpenComponent<Icon>(32);
        builder.AddComponentParameter(33, Str.bY(), Str.em());
        builder.AddComponentParameter(34, Str.bZ(), 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, Str.cA());
        builder.OpenElement(36, Str.bR());
        builder.AddAttribute(37, Str.br(), Str.Sm());
        // The engine notice sits above the session content: a percentage while it loads, otherwise
        // a warning with a button that starts loading.
        if (!Engine.IsReady)
        {
            builder.OpenElement(38, Str.bR());
            builder.AddAttribute(39, Str.br(), Str.Hm());
            if (Engine.IsBusyLoading)
            {
                builder.AddMarkupContent(40, Str.SN());
                builder.OpenElement(41, Str.bw());
                builder.AddContent(42, Str.Sn());
                // LoadPercent is formatted with Str.Cc() between the prefix and suffix texts.
                builder.AddContent(43, Engine.LoadPercent.ToString(Str.Cc()));
                builder.AddContent(44, Str.SO());
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<Icon>(45);
                builder.AddComponentParameter(46, Str.bY(), Str.cF());
                builder.AddComponentParameter(47, Str.bZ(), 16);
                builder.CloseComponent();
                builder.AddMarkupContent(48, Str.So());
                builder.OpenElement(49, Str.bt());
                builder.AddAttribute(50, Str.br(), Str.gj());
                builder.AddAttribute(51, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Engine.Load));
                builder.AddContent(52, Str.SP());
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        var s = S;
        if (s != null)
        {
            // The paywall is rendered in addition to the session view, not instead of it, and uses
            // the same exhausted-usage message as Upgrade.
            if (OutOfActions)
            {
                builder.OpenComponent<Paywall>(53);
                builder.AddComponentParameter(54, Str.hE(), Str.Sp());
                builder.AddComponentParameter(55, Str.eu(), License.BuildFeatureExhaustedMessage(AppFeature.Anywhere, License.GetFeatureUsage(AppFeature.Anywhere)));
                builder.AddComponentParameter(56, Str.Jh(), EventCallback.Factory.Create(this, Upgrade));
                builder.CloseComponent();
            }
            // Render precedence: an autopilot run, then an active suggestion, then agents,
            // otherwise the capture view; HandleKey checks its cases in a similar order.
            if (s.Autopilot is { } run)
            {
                builder.AddContent(57, AutopilotView(run));
            }
            else if (s.Active is { } active)
            {
                builder.AddContent(58, SuggestionCard(s, active));
            }
            else if (s.Agents.Count > 0)
            {
                builder.OpenComponent<AgentView>(59);
                builder.AddComponentParameter(60, Str.SQ(), s.Agents);
                builder.AddComponentParameter(61, Str.Sq(), EventCallback.Factory.Create(this, SaveChat));
                builder.CloseComponent();
                // The agent view keeps the mode bar so the user can keep typing instructions below
                // it.
                builder.AddContent(62, ModeBar(s));
            }
            else
            {
                builder.AddContent(63, ContextPanel(s));
                builder.OpenElement(64, Str.bR());
                // The selection box gets the Str.ka() class suffix when there is no selection.
                builder.AddAttribute(65, Str.br(), Str.SR() + (s.Selection == null ? Str.ka() : Str.Bp()));
                var selection = s.Selection;
                if (selection != null)
                {
                    builder.OpenElement(66, Str.bR());
                    builder.AddAttribute(67, Str.br(), Str.Sr());
                    builder.AddContent(68, Collapse(selection));
                    builder.CloseElement();
                    builder.AddMarkupContent(69, Str.Dd());
                    builder.OpenElement(70, Str.bR());
                    builder.AddAttribute(71, Str.br(), Str.SS());
                    builder.AddContent(72, Words(selection));
                    builder.AddMarkupContent(73, Str.eG());
                    // The origin line credits the clipboard or the app, depending on where the
                    // selection came from.
                    builder.AddContent(74, s.SelectionFromClipboard ? Str.ST() : Str.Ss() + s.AppName);
                    builder.CloseElement();
                }
                else if (s.Terminal)
                {
                    // A terminal with no selection gets its own text plus a button that asks the
                    // controller to read the selection again.
                    builder.AddMarkupContent(75, Str.St());
                    builder.OpenElement(76, Str.bt());
                    builder.AddAttribute(77, Str.br(), Str.DB());
                    builder.AddAttribute(78, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.ReadSelectionAsync));
                    builder.OpenComponent<Icon>(79);
                    builder.AddComponentParameter(80, Str.bY(), Str.gH());
                    builder.AddComponentParameter(81, Str.bZ(), 14);
                    builder.CloseComponent();
                    builder.AddContent(82, Str.SU());
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(83, Str.bw());
                    builder.AddContent(84, Str.Su());
                    // The extra text appears only when the captured context text is longer than 40
                    // characters; a null context counts as short.
                    builder.AddContent(85, s.Context?.Text is { Length: > 40 } ? Str.SV() : Str.Bp());
                    builder.AddContent(86, Str.Ep());
                    builder.CloseElement();
                    builder.AddMarkupContent(87, Str.Dd());
                    builder.OpenElement(88, Str.bt());
                    builder.AddAttribute(89, Str.br(), Str.DU());
                    builder.AddAttribute(90, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.ReadSelectionAsync));
                    builder.OpenComponent<Icon>(91);
                    builder.AddComponentParameter(92, Str.bY(), Str.gH());
                    builder.AddComponentParameter(93, Str.bZ(), 14);
                    builder.CloseComponent();
                    builder.AddContent(94, Str.SU());
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddContent(95, ModeBar(s));
                // && binds tighter than ||, so this reads Str.Sg() || (Str.bo() && no result): a
                // failed run with partial output shows no verb list, only the VerbCard below.
                if (s.Status == Str.Sg() || s.Status == Str.bo() && s.Result.Length == 0)
                {
                    var error = s.Error;
                    // The error box here appears only in status Str.bo(); an error left in
                    // Str.Sg() is not shown.
                    if (error != null && s.Status == Str.bo())
                    {
                        builder.OpenElement(96, Str.bR());
                        builder.AddAttribute(97, Str.br(), Str.DV());
                        builder.OpenComponent<Icon>(98);
                        builder.AddComponentParameter(99, Str.bY(), Str.cF());
                        builder.AddComponentParameter(100, Str.bZ(), 16);
                        builder.CloseComponent();
                        builder.OpenElement(101, Str.bw());
                        builder.AddAttribute(102, Str.bX(), Str.eS());
                        builder.AddContent(103, error);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    var verbs = AgentVerbSeq(s);
                    if (verbs.Count > 0)
                    {
                        // The extra markup before the verb list appears only when the verbs come
                        // from a selection, not for the screenshot-only rewrite verb.
                        if (s.Selection != null)
                            builder.AddMarkupContent(104, Str.Sv());
                        builder.OpenElement(105, Str.bR());
                        builder.AddAttribute(106, Str.br(), Str.SW());
                        // Verb numbering continues after the idea cards, so with three cards the
                        // first verb is 4, matching the slot arithmetic in HandleKey.
                        int number = Cards(s).Count;
                        foreach (var verb in verbs)
                        {
                            int n = ++number;
                            builder.OpenElement(107, Str.bt());
                            builder.AddAttribute(108, Str.br(), Str.Sw() + (verb.Rewrite ? Str.dP() : Str.Bp()));
                            // Numbers above 9 have no key, so their tooltip falls back to the
                            // label and no badge is drawn.
                            builder.AddAttribute(109, Str.bv(), n > 9 ? verb.Label : Str.SX() + n);
                            // The lambda captures the foreach variable, which C# gives a fresh
                            // copy per iteration, so each button runs its own verb.
                            builder.AddAttribute(110, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Act(verb)));
                            builder.OpenComponent<Icon>(111);
                            builder.AddComponentParameter(112, Str.bY(), verb.Icon);
                            builder.AddComponentParameter(113, Str.bZ(), 15);
                            builder.CloseComponent();
                            builder.OpenElement(114, Str.bw());
                            builder.AddContent(115, verb.Label);
                            builder.CloseElement();
                            if (n <= 9)
                            {
                                builder.OpenElement(116, Str.Sx());
                                builder.AddContent(117, n);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
                // Any status other than Str.Sg() shows the run card; in Str.bo() with no result,
                // the verb list and the card appear together.
                if (s.Status != Str.Sg())
                    builder.AddContent(118, VerbCard(s));
            }
        }
        else
        {
            // With no session only fixed markup is shown.
            builder.AddMarkupContent(119, Str.SY());
        }
        builder.CloseElement();
        builder.AddMarkupContent(120, Str.Sy());
        builder.OpenElement(121, Str.bR());
        builder.AddAttribute(122, Str.br(), Str.SZ());
        builder.AddMarkupContent(123, Str.Sz());
        builder.AddMarkupContent(124, Str.sA());
        builder.AddMarkupContent(125, Str.sa());
        builder.OpenElement(126, Str.bw());
        // The footer shows the controller's hotkey text followed by a fixed suffix.
        builder.AddContent(127, Any.HotkeyText);
        builder.AddContent(128, Str.sB());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Mode icons and the instruction field.</summary>
    private RenderFragment ModeBar(AnywhereSession s) => builder =>
    {
        // Three mode buttons, each marked with Str.dy() when it matches s.Mode and each switching
        // through SetMode, followed by the instruction input and the send button.
        builder.OpenElement(129, Str.bR());
        builder.AddAttribute(130, Str.br(), Str.BeN());
        builder.OpenElement(131, Str.bR());
        builder.AddAttribute(132, Str.br(), Str.Ben());
        builder.AddAttribute(133, Str.bv(), Str.BeO());
        builder.OpenElement(134, Str.bt());
        builder.AddAttribute(135, Str.br(), s.Mode == Str.rj() ? Str.dy() : Str.Bp());
        builder.AddAttribute(136, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Str.rj())));
        builder.AddAttribute(137, Str.bv(), Str.Beo());
        builder.OpenComponent<Icon>(138);
        builder.AddComponentParameter(139, Str.bY(), Str.Cf());
        builder.AddComponentParameter(140, Str.bZ(), 13);
        builder.CloseComponent();
        builder.AddContent(141, Str.aWN());
        builder.CloseElement();
        builder.AddMarkupContent(142, Str.bz());
        builder.OpenElement(143, Str.bt());
        builder.AddAttribute(144, Str.br(), s.Mode == Str.SB() ? Str.dy() : Str.Bp());
        builder.AddAttribute(145, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Str.SB())));
        // The tooltip of the app mode button includes the captured app name.
        builder.AddAttribute(146, Str.bv(), Str.BeP() + s.AppName + Str.Bep());
        builder.OpenComponent<Icon>(147);
        builder.AddComponentParameter(148, Str.bY(), Str.Di());
        builder.AddComponentParameter(149, Str.bZ(), 13);
        builder.CloseComponent();
        builder.AddContent(150, Str.BeQ());
        builder.CloseElement();
        builder.AddMarkupContent(151, Str.bz());
        builder.OpenElement(152, Str.bt());
        builder.AddAttribute(153, Str.br(), s.Mode == Str.Sb() ? Str.dy() : Str.Bp());
        builder.AddAttribute(154, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(Str.Sb())));
        builder.AddAttribute(155, Str.bv(), Str.Beq());
        builder.OpenComponent<Icon>(156);
        builder.AddComponentParameter(157, Str.bY(), Str.DH());
        builder.AddComponentParameter(158, Str.bZ(), 13);
        builder.CloseComponent();
        builder.AddContent(159, Str.bH());
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(160, Str.Cd());
        builder.OpenElement(161, Str.cV());
        builder.AddAttribute(162, Str.br(), Str.cV());
        builder.AddAttribute(163, Str.dv(), Str.BeR());
        builder.AddAttribute(164, Str.du(), StepText(s));
        // The input is disabled while the session is in Str.BM() or an agent is unfinished, the
        // same states that disable the send button.
        builder.AddAttribute(165, Str.eP(), s.Status == Str.BM() || s.Agent is { Finished: false });
        builder.AddAttribute(166, Str.dL(), BindConverter.FormatValue(instruction));
        // Two-way binding: the binder writes into instruction, and SetUpdatesAttributeName lets
        // the renderer keep the DOM value and the field in step.
        builder.AddAttribute(167, Str.dl(), EventCallback.Factory.CreateBinder(this, value => instruction = value, instruction));
        builder.SetUpdatesAttributeName(Str.dL());
        // Stores the reference OnAfterRenderAsync focuses; it is refreshed on each render that
        // includes the mode bar.
        builder.AddElementReferenceCapture(168, reference => input = reference);
        builder.CloseElement();
        builder.AddMarkupContent(169, Str.Cd());
        builder.OpenElement(170, Str.bt());
        builder.AddAttribute(171, Str.br(), Str.et());
        builder.AddAttribute(172, Str.bv(), Str.Ber());
        // The send button repeats StartInstruction's blank check, so a blank box cannot start a
        // run.
        builder.AddAttribute(173, Str.eP(), instruction.Trim().Length == 0 || s.Status == Str.BM() || s.Agent is { Finished: false });
        builder.AddAttribute(174, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, StartInstruction));
        builder.OpenComponent<Icon>(175);
        builder.AddComponentParameter(176, Str.bY(), Str.JT());
        builder.AddComponentParameter(177, Str.bZ(), 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    };

    // ---------------------------------------------------------------------
    //  Situation card — evidence instead of a verdict
    // ---------------------------------------------------------------------

    private RenderFragment ContextPanel(AnywhereSession s) => builder =>
    {
        // A private capture shows only its notice and returns, so no situation, memory, chips or
        // cards are rendered.
        if (s.Private)
        {
            builder.OpenElement(178, Str.bR());
            builder.AddAttribute(179, Str.br(), Str.BeS());
            builder.OpenComponent<Icon>(180);
            builder.AddComponentParameter(181, Str.bY(), Str.iZ());
            builder.AddComponentParameter(182, Str.bZ(), 15);
            builder.CloseComponent();
            builder.AddMarkupContent(183, Str.Bes());
            builder.CloseElement();
            return;
        }
        // When screen reading is off in settings, only the notice is shown, again skipping
        // everything below.
        if (!Cfg.Value.AnywhereScreen)
        {
            builder.OpenElement(184, Str.bR());
            builder.AddAttribute(185, Str.br(), Str.BeS());
            builder.OpenComponent<Icon>(186);
            builder.AddComponentParameter(187, Str.bY(), Str.Df());
            builder.AddComponentParameter(188, Str.bZ(), 15);
            builder.CloseComponent();
            builder.AddMarkupContent(189, Str.BeT());
            builder.CloseElement();
            return;
        }
        var analysis = s.Analysis;
        // With no analysis and nothing being read there is nothing to show, so the fragment is
        // empty.
        if (analysis == null && !s.Reading) return;

        builder.OpenElement(190, Str.bR());
        builder.AddAttribute(191, Str.br(), Str.Bet());
        builder.OpenElement(192, Str.bR());
        builder.AddAttribute(193, Str.br(), Str.BeU());
        builder.OpenComponent<Icon>(194);
        builder.AddComponentParameter(195, Str.bY(), Str.cS());
        builder.AddComponentParameter(196, Str.bZ(), 15);
        builder.CloseComponent();
        // && binds tighter than ||: the placeholder shows when there is no analysis, or when the
        // situation is still empty while the analysis is in Str.BM().
        if (analysis == null || analysis.Situation.Length == 0 && analysis.Status == Str.BM())
        {
            builder.OpenElement(197, Str.bw());
            builder.AddAttribute(198, Str.br(), Str.Beu());
            // The placeholder text depends on whether any context has been captured yet.
            builder.AddContent(199, s.Context == null ? Str.Bev() : Str.BeV());
            builder.CloseElement();
            builder.AddMarkupContent(200, Str.BeW());
        }
        else
        {
            builder.OpenElement(201, Str.bw());
            builder.AddAttribute(202, Str.br(), Str.Bew());
            builder.AddAttribute(203, Str.bv(), analysis.Situation);
            // An empty situation outside Str.BM() shows the fallback text; the tooltip still
            // carries the raw, possibly empty, situation.
            builder.AddContent(204, analysis.Situation.Length > 0 ? analysis.Situation : Str.BeX());
            builder.CloseElement();
            // The memory button only appears when there is something to list, and shows the count
            // of memory lines.
            if (analysis.Memory.Count > 0)
            {
                builder.OpenElement(205, Str.bt());
                builder.AddAttribute(206, Str.br(), Str.Bex() + (showMemory ? Str.dy() : Str.Bp()));
                builder.AddAttribute(207, Str.bv(), Str.BeY());
                builder.AddAttribute(208, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMemory));
                builder.OpenComponent<Icon>(209);
                builder.AddComponentParameter(210, Str.bY(), Str.DH());
                builder.AddComponentParameter(211, Str.bZ(), 13);
                builder.CloseComponent();
                builder.AddContent(212, analysis.Memory.Count);
                builder.CloseElement();
            }
            // The reset button is offered only for an analysis in Str.BP().
            if (analysis.Status == Str.BP())
            {
                builder.OpenElement(213, Str.bt());
                builder.AddAttribute(214, Str.br(), Str.eM());
                builder.AddAttribute(215, Str.bv(), Str.Bey());
                builder.AddAttribute(216, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.ResetAnalysis));
                builder.OpenComponent<Icon>(217);
                builder.AddComponentParameter(218, Str.bY(), Str.eR());
                builder.AddComponentParameter(219, Str.bZ(), 14);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // showMemory can stay true across sessions, so the list is also guarded by a non-empty
        // memory.
        if (showMemory && analysis != null && analysis.Memory is { Count: > 0 })
        {
            builder.OpenElement(220, Str.jM());
            builder.AddAttribute(221, Str.br(), Str.BeZ());
            foreach (var line in analysis.Memory)
            {
                builder.OpenElement(222, Str.jm());
                builder.AddContent(223, line);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The analysis context is preferred, with the session context as fallback; without deep
        // data no chips are drawn.
        var deep = (analysis?.Context ?? s.Context)?.Deep;
        if (deep != null)
        {
            // Chips come from the facts object given the same deep data; a null or empty result
            // draws nothing.
            var chips = deep.Facts.Chips(deep);
            if (chips != null && chips.Count > 0)
            {
                builder.OpenElement(224, Str.bR());
                builder.AddAttribute(225, Str.br(), Str.Bez());
                foreach (var chip in chips)
                {
                    builder.OpenElement(226, Str.bw());
                    builder.AddAttribute(227, Str.br(), Str.BFA());
                    builder.AddAttribute(228, Str.bv(), deep.FilePath ?? Str.BFa());
                    builder.OpenComponent<Icon>(229);
                    // The icon is Str.gf() when there is a file path and the chip text starts with
                    // the file name, otherwise Str.Df().
                    builder.AddComponentParameter(230, Str.bY(), deep.FilePath != null && chip.StartsWith(deep.FileName) ? Str.gf() : Str.Df());
                    builder.AddComponentParameter(231, Str.bZ(), 12);
                    builder.CloseComponent();
                    builder.AddContent(232, chip);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        if (analysis != null)
        {
            // Cards are numbered from 1 and the first gets an extra class; with at most four cards
            // every badge is a working digit key.
            int number = 0;
            foreach (var suggestion in Cards(s))
            {
                int n = ++number;
                builder.OpenElement(233, Str.bt());
                builder.AddAttribute(234, Str.br(), Str.BFB() + (n == 1 ? Str.akc() : Str.Bp()));
                builder.AddAttribute(235, Str.bv(), suggestion.Why);
                builder.AddAttribute(236, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(suggestion)));
                builder.OpenElement(237, Str.bw());
                builder.AddAttribute(238, Str.br(), Str.BFb());
                builder.OpenComponent<Icon>(239);
                builder.AddComponentParameter(240, Str.bY(), Glyph(suggestion));
                builder.AddComponentParameter(241, Str.bZ(), 16);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(242, Str.Dd());
                builder.OpenElement(243, Str.bw());
                builder.AddAttribute(244, Str.br(), Str.BFC());
                builder.OpenElement(245, Str.cy());
                builder.AddContent(246, suggestion.Title);
                builder.CloseElement();
                if (suggestion.Why.Length > 0)
                {
                    builder.OpenElement(247, Str.dA());
                    builder.AddContent(248, suggestion.Why);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The marker depends on the prepared flag and the status; an unprepared suggestion
                // shows no marker.
                if (suggestion.Prepared && suggestion.Status == Str.BL())
                    builder.AddMarkupContent(249, Str.BFc());
                else if (suggestion.Prepared && suggestion.Status == Str.BM())
                    builder.AddMarkupContent(250, Str.BFD());
                builder.OpenElement(251, Str.Sx());
                builder.AddContent(252, n);
                builder.CloseElement();
                builder.CloseElement();
            }
            // Quick entries are not part of Cards(s), so they get no number and no digit key, only
            // a click handler.
            if (analysis.Quick.Count > 0)
            {
                builder.OpenElement(253, Str.bR());
                builder.AddAttribute(254, Str.br(), Str.BFd());
                foreach (var quick in analysis.Quick)
                {
                    builder.OpenElement(255, Str.bt());
                    builder.AddAttribute(256, Str.br(), Str.BFE());
                    builder.AddAttribute(257, Str.bv(), quick.Why);
                    builder.AddAttribute(258, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(quick)));
                    builder.OpenComponent<Icon>(259);
                    builder.AddComponentParameter(260, Str.bY(), Glyph(quick));
                    builder.AddComponentParameter(261, Str.bZ(), 13);
                    builder.CloseComponent();
                    builder.OpenElement(262, Str.bw());
                    builder.AddContent(263, quick.Title);
                    builder.CloseElement();
                    if (quick.Prepared && quick.Status == Str.BL())
                        builder.AddMarkupContent(264, Str.BFe());
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // At most one closing line: a progress note while a non-empty situation is still in
            // Str.BM(), an empty-result note when a finished analysis produced nothing, or the
            // analysis error in Str.bo().
            if (analysis.Status == Str.BM() && analysis.Situation.Length > 0)
            {
                builder.AddMarkupContent(265, Str.BFF());
            }
            else if (analysis.Status == Str.BP() && analysis.Suggestions.Count == 0 && analysis.Quick.Count == 0)
            {
                builder.AddMarkupContent(266, Str.BFf());
            }
            else if (analysis.Status == Str.bo() && analysis.Error is { } error)
            {
                builder.OpenElement(267, Str.bR());
                builder.AddAttribute(268, Str.br(), Str.BFG());
                builder.AddContent(269, error);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    };

    /// <summary>The card of an active suggestion with its result and follow-up actions.</summary>
    private RenderFragment SuggestionCard(AnywhereSession s, Suggestion suggestion) => builder =>
    {
        // Header with icon and title, then run status, error, data or result, and the action row.
        builder.OpenElement(270, Str.bR());
        builder.AddAttribute(271, Str.br(), Str.BFg());
        builder.OpenElement(272, Str.bR());
        builder.AddAttribute(273, Str.br(), Str.BFH());
        builder.OpenElement(274, Str.bw());
        builder.AddAttribute(275, Str.br(), Str.BFb());
        builder.OpenComponent<Icon>(276);
        builder.AddComponentParameter(277, Str.bY(), Glyph(suggestion));
        builder.AddComponentParameter(278, Str.bZ(), 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(279, Str.bz());
        builder.OpenElement(280, Str.cy());
        builder.AddAttribute(281, Str.br(), Str.BFh());
        builder.AddContent(282, suggestion.Title);
        builder.CloseElement();
        if (suggestion.Status == Str.BM())
        {
            builder.OpenElement(283, Str.bw());
            builder.AddAttribute(284, Str.br(), Str.Ny());
            builder.AddMarkupContent(285, Str.fE());
            // Nested choice: while thinking, kind Str.aZ() gets its own text and other kinds get
            // Str.BFi(); when not thinking, Str.BFI() is shown.
            builder.AddContent(286, suggestion.Thinking ? suggestion.Kind == Str.aZ() ? Str.BFJ() : Str.BFi() : Str.BFI());
            builder.CloseElement();
            builder.AddMarkupContent(287, Str.HE());
            builder.OpenElement(288, Str.bt());
            builder.AddAttribute(289, Str.br(), Str.DU());
            // Stopping here clears only the active suggestion, unlike VerbCard's stop button,
            // which closes the panel.
            builder.AddAttribute(290, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.ClearActive));
            builder.AddContent(291, Str.Hr());
            builder.CloseElement();
        }
        else if (suggestion.Status == Str.BP() && suggestion.Seconds > 0d)
        {
            builder.OpenElement(292, Str.bw());
            builder.AddAttribute(293, Str.br(), Str.Dw());
            // Timing shows only for a finished run with positive seconds; prepared results get a
            // prefix, and the rate appears only when it is above zero.
            builder.AddContent(294, suggestion.Prepared ? Str.BFj() : Str.Bp());
            builder.AddContent(295, suggestion.Seconds.ToString(Str.eg()));
            builder.AddContent(296, Str.GN());
            builder.AddContent(297, suggestion.TokensPerSecond > 0d
                ? Str.eG() + suggestion.TokensPerSecond.ToString(Str.bE()) + Str.GM()
                : Str.Bp());
            builder.CloseElement();
        }
        builder.CloseElement();
        var error = suggestion.Error;
        if (error != null)
        {
            builder.OpenElement(298, Str.bR());
            builder.AddAttribute(299, Str.br(), Str.DV());
            builder.OpenComponent<Icon>(300);
            builder.AddComponentParameter(301, Str.bY(), Str.cF());
            builder.AddComponentParameter(302, Str.bZ(), 16);
            builder.CloseComponent();
            builder.OpenElement(303, Str.bw());
            builder.AddAttribute(304, Str.bX(), Str.eS());
            builder.AddContent(305, error);
            builder.CloseElement();
            builder.CloseElement();
        }
        var output = suggestion.Info.Output;
        // The two data kinds are rendered by CopilotData and are excluded from the result text and
        // the Enter key action.
        bool isData = output == Str.Gg() || output == Str.BQ();
        if (isData)
        {
            builder.OpenComponent<CopilotData>(306);
            builder.AddComponentParameter(307, Str.BFK(), suggestion);
            // The session context is passed when present, otherwise the analysis context, which
            // may itself be null.
            builder.AddComponentParameter(308, Str.BFk(), s.Context ?? s.Analysis?.Context);
            builder.CloseComponent();
        }
        // A pending command is shown only while the suggestion waits in Str.rC() and a command is
        // set.
        if (suggestion.Status == Str.rC() && suggestion.Command is { } command)
        {
            builder.AddMarkupContent(309, Str.BFL());
            builder.OpenElement(310, Str.Ge());
            builder.AddAttribute(311, Str.br(), Str.BFl());
            builder.AddContent(312, command);
            builder.CloseElement();
        }
        if (suggestion.Result.Length > 0 && !isData)
        {
            // Output Str.gz() is shown as plain text in the rewrite style; other outputs go
            // through MarkdownView, flagged as streaming while in Str.BM().
            if (output == Str.gz())
            {
                builder.OpenElement(313, Str.bR());
                builder.AddAttribute(314, Str.br(), Str.BFM());
                builder.AddContent(315, suggestion.Result);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<MarkdownView>(316);
                builder.AddComponentParameter(317, Str.eu(), suggestion.Result);
                builder.AddComponentParameter(318, Str.eV(), suggestion.Status == Str.BM());
                builder.AddComponentParameter(319, Str.ev(), Str.eW());
                builder.CloseComponent();
            }
            if (suggestion.Sources is { Count: > 0 } sources)
            {
                builder.OpenElement(320, Str.bR());
                builder.AddAttribute(321, Str.br(), Str.rQ());
                // At most eight sources are listed, each with its index and name and the link as
                // tooltip.
                foreach (var source in sources.Take(8))
                {
                    builder.OpenElement(322, Str.bw());
                    builder.AddAttribute(323, Str.bv(), source.Url);
                    builder.AddContent(324, Str.rR());
                    builder.AddContent(325, source.Index);
                    builder.AddContent(326, Str.IE());
                    builder.AddContent(327, source.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        else if (suggestion.Status == Str.BM() && !isData)
        {
            // Placeholder while a non-data run is in Str.BM() with no text yet.
            builder.AddMarkupContent(328, Str.rp());
        }
        builder.CloseElement();
        builder.AddMarkupContent(329, Str.Ce());
        builder.OpenElement(330, Str.bR());
        builder.AddAttribute(331, Str.br(), Str.rr());
        // The primary buttons mirror the Enter key chain: run the command in Str.rC(), then
        // insert, copy or close for a finished result; for data outputs a copy button exists
        // although Enter does nothing.
        if (suggestion.Status == Str.rC())
        {
            builder.OpenElement(332, Str.bt());
            builder.AddAttribute(333, Str.br(), Str.gj());
            builder.AddAttribute(334, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.RunCommandAsync(suggestion)));
            builder.OpenComponent<Icon>(335);
            builder.AddComponentParameter(336, Str.bY(), Str.Dc());
            builder.AddComponentParameter(337, Str.bZ(), 14);
            builder.CloseComponent();
            builder.AddContent(338, Str.rF());
            builder.CloseElement();
            builder.AddMarkupContent(339, Str.bz());
            builder.OpenElement(340, Str.bt());
            builder.AddAttribute(341, Str.br(), Str.DB());
            builder.AddAttribute(342, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CopyAndClose));
            builder.OpenComponent<Icon>(343);
            builder.AddComponentParameter(344, Str.bY(), Str.fh());
            builder.AddComponentParameter(345, Str.bZ(), 15);
            builder.CloseComponent();
            builder.AddContent(346, Str.fH());
            builder.CloseElement();
        }
        else if (suggestion.Status == Str.BP() && suggestion.Result.Length > 0)
        {
            // Insertion needs a target window and a non-terminal target; without them output
            // Str.gz() falls to the copy branch below.
            if (output == Str.gz() && s.Target != IntPtr.Zero && !s.Terminal)
            {
                builder.OpenElement(347, Str.bt());
                builder.AddAttribute(348, Str.br(), Str.gj());
                builder.AddAttribute(349, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Insert(suggestion)));
                // Tooltip and label change with InsertMode equal to Str.azn(), and the tooltip
                // names the target app.
                builder.AddAttribute(350, Str.bv(), (suggestion.InsertMode == Str.azn() ? Str.BFN() : Str.BFm()) + Str.aWI() + s.AppName + Str.BFn());
                builder.OpenComponent<Icon>(351);
                builder.AddComponentParameter(352, Str.bY(), Str.ce());
                builder.AddComponentParameter(353, Str.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(354, suggestion.InsertMode == Str.azn() ? Str.BFo() : Str.BFO());
                builder.AddMarkupContent(355, Str.rf());
                builder.CloseElement();
                builder.AddMarkupContent(356, Str.cf());
                builder.OpenElement(357, Str.bt());
                builder.AddAttribute(358, Str.br(), Str.DB());
                builder.AddAttribute(359, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CopyAndClose));
                builder.OpenComponent<Icon>(360);
                builder.AddComponentParameter(361, Str.bY(), Str.fh());
                builder.AddComponentParameter(362, Str.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(363, Str.fH());
                builder.CloseElement();
            }
            else if (output == Str.ay() || output == Str.aZ() || output == Str.aW() || output == Str.gz() || isData)
            {
                builder.OpenElement(364, Str.bt());
                builder.AddAttribute(365, Str.br(), Str.gj());
                builder.AddAttribute(366, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CopyAndClose));
                builder.AddAttribute(367, Str.bv(), Str.BFP());
                builder.OpenComponent<Icon>(368);
                builder.AddComponentParameter(369, Str.bY(), Str.fh());
                builder.AddComponentParameter(370, Str.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(371, Str.fH());
                builder.AddMarkupContent(372, Str.rf());
                builder.CloseElement();
                // The secondary insert is offered when a target exists, except for terminals,
                // output Str.aW() and data outputs.
                if (s.Target != IntPtr.Zero && !s.Terminal && output != Str.aW() && !isData)
                {
                    builder.OpenElement(373, Str.bt());
                    builder.AddAttribute(374, Str.br(), Str.DB());
                    builder.AddAttribute(375, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.ApplySuggestionAsync(suggestion, Str.axJ())));
                    builder.AddAttribute(376, Str.bv(), Str.BFp() + s.AppName);
                    builder.OpenComponent<Icon>(377);
                    builder.AddComponentParameter(378, Str.bY(), Str.EB());
                    builder.AddComponentParameter(379, Str.bZ(), 15);
                    builder.CloseComponent();
                    builder.AddContent(380, Str.BFO());
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(381, Str.bt());
                builder.AddAttribute(382, Str.br(), Str.gj());
                builder.AddAttribute(383, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.Close));
                builder.OpenComponent<Icon>(384);
                builder.AddComponentParameter(385, Str.bY(), Str.ce());
                builder.AddComponentParameter(386, Str.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(387, Str.Bo());
                builder.AddMarkupContent(388, Str.rf());
                builder.CloseElement();
            }
            // Only outputs Str.gz() and Str.ay() get the button that resets and re-runs through
            // Suggest.
            if (output == Str.gz() || output == Str.ay())
            {
                builder.OpenElement(389, Str.bt());
                builder.AddAttribute(390, Str.br(), Str.DU());
                builder.AddAttribute(391, Str.bv(), Str.BFQ());
                builder.AddAttribute(392, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Suggest(suggestion)));
                builder.OpenComponent<Icon>(393);
                builder.AddComponentParameter(394, Str.bY(), Str.eR());
                builder.AddComponentParameter(395, Str.bZ(), 15);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        builder.AddMarkupContent(396, Str.Da());
        // Saving requires some result and one of the listed outputs or a data output.
        bool canSave = suggestion.Result.Length > 0
            && (output == Str.gz() || output == Str.ay() || output == Str.aZ() || isData);
        if (canSave)
        {
            builder.OpenElement(397, Str.bt());
            builder.AddAttribute(398, Str.br(), Str.DU());
            builder.AddAttribute(399, Str.bv(), Str.rT());
            builder.AddAttribute(400, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, SaveChat));
            builder.OpenComponent<Icon>(401);
            builder.AddComponentParameter(402, Str.bY(), Str.Cf());
            builder.AddComponentParameter(403, Str.bZ(), 15);
            builder.CloseComponent();
            builder.AddContent(404, Str.CF());
            builder.CloseElement();
        }
        builder.OpenElement(405, Str.bt());
        builder.AddAttribute(406, Str.br(), Str.DU());
        // Clearing the active suggestion returns to the capture view, whose status was left
        // unchanged.
        builder.AddAttribute(407, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.ClearActive));
        builder.AddAttribute(408, Str.bv(), Str.BFq());
        builder.AddContent(409, Str.rU());
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>The card of a verb or instruction run.</summary>
    private RenderFragment VerbCard(AnywhereSession s) => builder =>
    {
        builder.OpenElement(410, Str.bR());
        builder.AddAttribute(411, Str.br(), Str.BFg());
        builder.OpenElement(412, Str.bR());
        builder.AddAttribute(413, Str.br(), Str.BFH());
        // The extra icon appears only for an instruction run (no verb) in mode Str.Sb().
        if (s.Mode == Str.Sb() && s.Verb is null)
        {
            builder.OpenComponent<Icon>(414);
            builder.AddComponentParameter(415, Str.bY(), Str.DH());
            builder.AddComponentParameter(416, Str.bZ(), 15);
            builder.CloseComponent();
        }
        builder.OpenElement(417, Str.cy());
        builder.AddAttribute(418, Str.br(), Str.BFh());
        // The title is the verb label, or the typed instruction when the run had no verb.
        builder.AddContent(419, s.Verb?.Label ?? s.Instruction);
        builder.CloseElement();
        if (s.Status == Str.BM())
        {
            builder.OpenElement(420, Str.bw());
            builder.AddAttribute(421, Str.br(), Str.Ny());
            builder.AddMarkupContent(422, Str.fE());
            builder.AddContent(423, s.Thinking ? Str.BFi() : Str.BFI());
            builder.CloseElement();
            builder.AddMarkupContent(424, Str.HE());
            builder.OpenElement(425, Str.bt());
            builder.AddAttribute(426, Str.br(), Str.DU());
            // Stopping a verb run closes the panel, unlike the suggestion card, which only clears
            // the suggestion.
            builder.AddAttribute(427, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.Close));
            builder.AddContent(428, Str.Hr());
            builder.CloseElement();
        }
        else if (s.Status == Str.BP())
        {
            builder.OpenElement(429, Str.bw());
            builder.AddAttribute(430, Str.br(), Str.Dw());
            // Seconds are always shown once finished; the rate is appended only when above zero.
            builder.AddContent(431, s.Seconds.ToString(Str.eg()));
            builder.AddContent(432, Str.GN());
            builder.AddContent(433, s.TokensPerSecond > 0d
                ? Str.eG() + s.TokensPerSecond.ToString(Str.bE()) + Str.GM()
                : Str.Bp());
            builder.CloseElement();
        }
        builder.CloseElement();
        var error = s.Error;
        if (error != null)
        {
            builder.OpenElement(434, Str.bR());
            builder.AddAttribute(435, Str.br(), Str.DV());
            builder.OpenComponent<Icon>(436);
            builder.AddComponentParameter(437, Str.bY(), Str.cF());
            builder.AddComponentParameter(438, Str.bZ(), 16);
            builder.CloseComponent();
            builder.OpenElement(439, Str.bw());
            builder.AddAttribute(440, Str.bX(), Str.eS());
            builder.AddContent(441, error);
            builder.CloseElement();
            // Dismiss is offered next to the error only when no partial result exists; with a
            // result the action row carries it instead.
            if (s.Result.Length == 0)
            {
                builder.OpenElement(442, Str.bt());
                builder.AddAttribute(443, Str.br(), Str.DB());
                builder.AddAttribute(444, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
                builder.AddContent(445, Str.rU());
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (s.Result.Length > 0)
        {
            // Rewrites show as plain text so the user sees exactly what would be inserted; other
            // results go through MarkdownView.
            if (s.ResultIsRewrite)
            {
                builder.OpenElement(446, Str.bR());
                builder.AddAttribute(447, Str.br(), Str.BFM());
                builder.AddContent(448, s.Result);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<MarkdownView>(449);
                builder.AddComponentParameter(450, Str.eu(), s.Result);
                builder.AddComponentParameter(451, Str.eV(), s.Status == Str.BM());
                builder.AddComponentParameter(452, Str.ev(), Str.eW());
                builder.CloseComponent();
            }
        }
        builder.CloseElement();
        // The action row appears only for a finished run that produced text.
        if (s.Status == Str.BP() && s.Result.Length > 0)
        {
            builder.OpenElement(453, Str.bR());
            builder.AddAttribute(454, Str.br(), Str.rr());
            if (s.ResultIsRewrite)
            {
                builder.OpenElement(455, Str.bt());
                builder.AddAttribute(456, Str.br(), Str.gj());
                // Rewrite actions: replace (true), the non-replacing accept (false), and copy then
                // close.
                builder.AddAttribute(457, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Accept(true)));
                builder.AddAttribute(458, Str.bv(), Str.BFR() + s.AppName + Str.BFn());
                builder.OpenComponent<Icon>(459);
                builder.AddComponentParameter(460, Str.bY(), Str.ce());
                builder.AddComponentParameter(461, Str.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(462, Str.BFo());
                builder.AddMarkupContent(463, Str.rf());
                builder.CloseElement();
                builder.AddMarkupContent(464, Str.cf());
                builder.OpenElement(465, Str.bt());
                builder.AddAttribute(466, Str.br(), Str.DB());
                builder.AddAttribute(467, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Accept(false)));
                builder.AddAttribute(468, Str.bv(), Str.BFr());
                builder.OpenComponent<Icon>(469);
                builder.AddComponentParameter(470, Str.bY(), Str.EB());
                builder.AddComponentParameter(471, Str.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(472, Str.BFS());
                builder.CloseElement();
                builder.AddMarkupContent(473, Str.cf());
                builder.OpenElement(474, Str.bt());
                builder.AddAttribute(475, Str.br(), Str.DB());
                builder.AddAttribute(476, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CopyAndClose));
                builder.OpenComponent<Icon>(477);
                builder.AddComponentParameter(478, Str.bY(), Str.fh());
                builder.AddComponentParameter(479, Str.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(480, Str.fH());
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(481, Str.bt());
                builder.AddAttribute(482, Str.br(), Str.gj());
                builder.AddAttribute(483, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CopyAndClose));
                builder.AddAttribute(484, Str.bv(), Str.BFP());
                builder.OpenComponent<Icon>(485);
                builder.AddComponentParameter(486, Str.bY(), Str.fh());
                builder.AddComponentParameter(487, Str.bZ(), 15);
                builder.CloseComponent();
                builder.AddContent(488, Str.fH());
                builder.AddMarkupContent(489, Str.rf());
                builder.CloseElement();
                if (s.Target != IntPtr.Zero && !s.Terminal)
                {
                    builder.OpenElement(490, Str.bt());
                    builder.AddAttribute(491, Str.br(), Str.DB());
                    // For other results the insert button replaces only when there is no Source:
                    // no Source gives Accept(true), a recorded Source gives Accept(false).
                    builder.AddAttribute(492, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Accept(s.Source == null)));
                    builder.AddAttribute(493, Str.bv(), Str.BFs() + s.AppName);
                    builder.OpenComponent<Icon>(494);
                    builder.AddComponentParameter(495, Str.bY(), Str.EB());
                    builder.AddComponentParameter(496, Str.bZ(), 15);
                    builder.CloseComponent();
                    builder.AddContent(497, Str.BFO());
                    builder.CloseElement();
                }
            }
            builder.OpenElement(498, Str.bt());
            builder.AddAttribute(499, Str.br(), Str.DU());
            builder.AddAttribute(500, Str.bv(), Str.Pu());
            // Rerun, save and dismiss are offered for every finished result, rewrite or not.
            builder.AddAttribute(501, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Rerun));
            builder.OpenComponent<Icon>(502);
            builder.AddComponentParameter(503, Str.bY(), Str.eR());
            builder.AddComponentParameter(504, Str.bZ(), 15);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(505, Str.BFT());
            builder.OpenElement(506, Str.bt());
            builder.AddAttribute(507, Str.br(), Str.DU());
            builder.AddAttribute(508, Str.bv(), Str.rT());
            builder.AddAttribute(509, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, SaveChat));
            builder.OpenComponent<Icon>(510);
            builder.AddComponentParameter(511, Str.bY(), Str.Cf());
            builder.AddComponentParameter(512, Str.bZ(), 15);
            builder.CloseComponent();
            builder.AddContent(513, Str.CF());
            builder.CloseElement();
            builder.AddMarkupContent(514, Str.bz());
            builder.OpenElement(515, Str.bt());
            builder.AddAttribute(516, Str.br(), Str.DU());
            builder.AddAttribute(517, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
            builder.AddAttribute(518, Str.bv(), Str.BFt());
            builder.AddContent(519, Str.rU());
            builder.CloseElement();
            builder.CloseElement();
        }
    };

    /// <summary>The autopilot run: goal, steps, questions and the final summary.</summary>
    private RenderFragment AutopilotView(AutopilotRun run) => builder =>
    {
        // Header with goal, app and a cancel button while running, then the step list, then either
        // a confirmation prompt, a question with a reply box, or the final summary.
        builder.OpenElement(520, Str.bR());
        builder.AddAttribute(521, Str.br(), Str.BFU());
        builder.OpenElement(522, Str.bR());
        builder.AddAttribute(523, Str.br(), Str.BFu());
        builder.OpenElement(524, Str.bw());
        builder.AddAttribute(525, Str.br(), Str.BFb());
        builder.OpenComponent<Icon>(526);
        builder.AddComponentParameter(527, Str.bY(), Str.Di());
        builder.AddComponentParameter(528, Str.bZ(), 16);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(529, Str.bz());
        builder.OpenElement(530, Str.bR());
        builder.AddAttribute(531, Str.br(), Str.BFC());
        builder.OpenElement(532, Str.cy());
        builder.AddContent(533, run.Goal);
        builder.CloseElement();
        builder.OpenElement(534, Str.dA());
        builder.AddContent(535, Str.BFV());
        builder.AddContent(536, run.App);
        // Once finished, the header adds the step count and seconds formatted with Str.Cc().
        builder.AddContent(537, run.Finished
            ? Str.eG() + run.Steps.Count + Str.BFv() + run.Seconds.ToString(Str.Cc()) + Str.GN()
            : Str.Bp());
        builder.CloseElement();
        builder.CloseElement();
        if (!run.Finished)
        {
            builder.OpenElement(538, Str.bt());
            builder.AddAttribute(539, Str.br(), Str.rS());
            builder.AddAttribute(540, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.CancelAutopilot));
            builder.OpenComponent<Icon>(541);
            builder.AddComponentParameter(542, Str.bY(), Str.HR());
            builder.AddComponentParameter(543, Str.bZ(), 13);
            builder.CloseComponent();
            builder.AddContent(544, Str.Hr());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(545, Str.Cd());
        builder.OpenElement(546, Str.xO());
        builder.AddAttribute(547, Str.br(), Str.BFW());
        foreach (var step in run.Steps)
        {
            builder.OpenElement(548, Str.jm());
            // Each step's status doubles as its CSS class.
            builder.AddAttribute(549, Str.br(), step.Status);
            builder.OpenElement(550, Str.bw());
            builder.AddAttribute(551, Str.br(), Str.BFw());
            builder.OpenComponent<Icon>(552);
            string glyph;
            // Icons follow the step status, with Str.VW() for any status not listed.
            if (step.Status == Str.BP()) glyph = Str.ce();
            else if (step.Status == Str.PQ()) glyph = Str.cF();
            else if (step.Status == Str.rA()) glyph = Str.em();
            else glyph = Str.VW();
            builder.AddComponentParameter(553, Str.bY(), glyph);
            builder.AddComponentParameter(554, Str.bZ(), 13);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(555, Str.Dd());
            builder.OpenElement(556, Str.bR());
            builder.OpenElement(557, Str.bR());
            builder.AddContent(558, step.Text);
            builder.CloseElement();
            if (step.Thought.Length > 0)
            {
                builder.OpenElement(559, Str.dA());
                builder.AddContent(560, step.Thought);
                builder.CloseElement();
            }
            var result = step.Result;
            // A step result is shown only when the step status is not Str.BP().
            if (result != null && step.Status != Str.BP())
            {
                builder.OpenElement(561, Str.dA());
                builder.AddAttribute(562, Str.br(), Str.cD());
                builder.AddContent(563, result);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        // The two listed run statuses add a trailing item whose text depends on which of them it
        // is.
        if (run.Status == Str.aCQ() || run.Status == Str.BFX())
        {
            builder.OpenElement(564, Str.jm());
            builder.AddAttribute(565, Str.br(), Str.Vc());
            builder.AddMarkupContent(566, Str.BFx());
            builder.OpenElement(567, Str.bR());
            builder.AddAttribute(568, Str.br(), Str.da());
            builder.AddContent(569, run.Status == Str.aCQ() ? Str.BFy() : Str.BFY());
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // A confirmation needs a last step to describe; the prompt embeds its text with the first
        // letter lowercased by Lowercase.
        if (run.Status == Str.rC() && run.Steps.LastOrDefault() is { } last)
        {
            builder.OpenElement(570, Str.bR());
            builder.AddAttribute(571, Str.br(), Str.BFZ());
            builder.OpenElement(572, Str.bR());
            builder.OpenComponent<Icon>(573);
            builder.AddComponentParameter(574, Str.bY(), Str.FA());
            builder.AddComponentParameter(575, Str.bZ(), 15);
            builder.CloseComponent();
            builder.AddContent(576, Str.bJ());
            builder.OpenElement(577, Str.cy());
            builder.AddContent(578, Str.BFz());
            builder.AddContent(579, Lowercase(last.Text));
            builder.AddContent(580, Str.aGe());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(581, Str.cf());
            builder.OpenElement(582, Str.bR());
            builder.AddAttribute(583, Str.br(), Str.Dv());
            builder.OpenElement(584, Str.bt());
            builder.AddAttribute(585, Str.br(), Str.gj());
            // The first button sends Str.td(), the same decision the Str.cK() key sends in
            // HandleKey, so key and button agree.
            builder.AddAttribute(586, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.SubmitAutopilotDecision(Str.td())));
            builder.AddContent(587, Str.rh());
            builder.AddMarkupContent(588, Str.rf());
            builder.CloseElement();
            builder.AddMarkupContent(589, Str.Dd());
            builder.OpenElement(590, Str.bt());
            builder.AddAttribute(591, Str.br(), Str.DB());
            builder.AddAttribute(592, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.SubmitAutopilotDecision(Str.Go())));
            builder.AddAttribute(593, Str.bv(), Str.BfA());
            builder.AddContent(594, Str.Bfa());
            builder.CloseElement();
            builder.AddMarkupContent(595, Str.Dd());
            builder.OpenElement(596, Str.bt());
            builder.AddAttribute(597, Str.br(), Str.DU());
            builder.AddAttribute(598, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.SubmitAutopilotDecision(Str.ru())));
            builder.AddContent(599, Str.rl());
            builder.CloseElement();
            builder.AddMarkupContent(600, Str.Dd());
            builder.OpenElement(601, Str.bt());
            builder.AddAttribute(602, Str.br(), Str.DU());
            builder.AddAttribute(603, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.CancelAutopilot));
            builder.AddContent(604, Str.Hr());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // A question waits for a typed reply; Enter in the box goes through OnKeyDown and the send
        // button through SubmitReply.
        if (run.Status == Str.rj())
        {
            builder.OpenElement(605, Str.bR());
            builder.AddAttribute(606, Str.br(), Str.BFZ());
            builder.OpenElement(607, Str.bR());
            builder.OpenComponent<Icon>(608);
            builder.AddComponentParameter(609, Str.bY(), Str.Cf());
            builder.AddComponentParameter(610, Str.bZ(), 15);
            builder.CloseComponent();
            builder.AddContent(611, Str.bJ());
            builder.OpenElement(612, Str.cy());
            builder.AddContent(613, run.Question);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(614, Str.cf());
            builder.OpenElement(615, Str.bR());
            builder.AddAttribute(616, Str.br(), Str.Dv());
            builder.OpenElement(617, Str.cV());
            builder.AddAttribute(618, Str.br(), Str.rK());
            builder.AddAttribute(619, Str.eO(), EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            builder.AddAttribute(620, Str.du(), Str.rk());
            builder.AddAttribute(621, Str.dL(), BindConverter.FormatValue(reply));
            builder.AddAttribute(622, Str.dl(), EventCallback.Factory.CreateBinder(this, value => reply = value, reply));
            builder.SetUpdatesAttributeName(Str.dL());
            builder.CloseElement();
            builder.AddMarkupContent(623, Str.Dd());
            builder.OpenElement(624, Str.bt());
            builder.AddAttribute(625, Str.br(), Str.gj());
            // Disabled while blank, matching SubmitReply's own blank check.
            builder.AddAttribute(626, Str.eP(), reply.Trim().Length == 0);
            builder.AddAttribute(627, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, SubmitReply));
            builder.AddContent(628, Str.rL());
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        if (run.Finished)
        {
            builder.OpenElement(629, Str.bR());
            // Class suffix by status: Str.cd() for Str.BP(), none for Str.bq(), Str.cD() for every
            // other finished status.
            builder.AddAttribute(630, Str.br(), Str.hH() + (run.Status == Str.BP() ? Str.cd() : run.Status == Str.bq() ? Str.Bp() : Str.cD()));
            builder.OpenComponent<Icon>(631);
            builder.AddComponentParameter(632, Str.bY(), run.Status == Str.BP() ? Str.ce() : Str.cE());
            builder.AddComponentParameter(633, Str.bZ(), 16);
            builder.CloseComponent();
            builder.OpenElement(634, Str.bw());
            builder.AddAttribute(635, Str.bX(), Str.eS());
            builder.AddContent(636, run.Summary);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(637, Str.bz());
            builder.OpenElement(638, Str.bR());
            builder.AddAttribute(639, Str.br(), Str.rr());
            builder.OpenElement(640, Str.bt());
            builder.AddAttribute(641, Str.br(), Str.gj());
            builder.AddAttribute(642, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Any.Close));
            builder.AddContent(643, Str.kW());
            builder.AddMarkupContent(644, Str.rf());
            builder.CloseElement();
            builder.AddMarkupContent(645, Str.cf());
            builder.OpenElement(646, Str.bt());
            builder.AddAttribute(647, Str.br(), Str.DB());
            // LeaveAutopilot drops the run but keeps the session, so the normal capture view
            // renders again.
            builder.AddAttribute(648, Str.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, LeaveAutopilot));
            builder.OpenComponent<Icon>(649);
            builder.AddComponentParameter(650, Str.bY(), Str.Di());
            builder.AddComponentParameter(651, Str.bZ(), 14);
            builder.CloseComponent();
            builder.AddContent(652, Str.BfB());
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    };
}
