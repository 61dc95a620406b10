/*
 * Renders a list of agent runs as a conversation. Each run shows its task, a plan line with
 * timings, expandable tool steps, an approval or question panel while it waits on the user, the
 * files it made, its answer, its sources and any error. An action bar for the last run follows.
 * User choices go to the injected controller through CompleteAgentDecision, OpenFile,
 * CancelSession and similar calls. The component keeps only two pieces of its own state, the set
 * of expanded steps and the text being typed. Runs is read again on each render, so progress
 * appears only when something causes a re-render.
 */
#pragma warning disable 219, 649, 1998, 168

namespace Syrinix.Components
{
    using global::System;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Net.Http;
    using global::System.Text;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.RegularExpressions;
    using global::System.Threading.Channels;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Forms;
    using global::Microsoft.AspNetCore.Components.Routing;
    using global::Microsoft.AspNetCore.Components.Web;
#nullable disable
    /// <summary>
    /// Every visual choice is made by comparing run and step fields with fixed status strings
    /// ("working", "blocked", "failed", "waiting", "needs_user", "giving_up", "done"), so a new
    /// status needs a matching compare here before it looks any different.
    /// </summary>
    public class AgentView : Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Holds the steps whose detail panel is expanded, by AgentStep equality. It lives only as
        /// long as this component instance, and nothing here removes an entry except a second
        /// Toggle on the same step.
        /// </summary>
        private readonly HashSet<Services.Anywhere.AgentStep> open = new();
        /// <summary>
        /// One text buffer shared by the ask textarea and the needs_user input. Whichever box is on
        /// screen reads and writes it, and Answer empties it once the text is handed over.
        /// </summary>
        private string question = string.Empty;
        #pragma warning disable 1998
        /// <summary>
        /// Builds the whole view in one pass: one turn block per run in list order, then the action
        /// bar. The integer on each call is the position Blazor uses to match elements between
        /// renders, so a number must stay with the same element; items inside loops share numbers
        /// and are matched by order.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "agent");
            foreach (var r in Runs)
            {
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "turn");
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "user");
                __builder.OpenElement(6, "span");
                __builder.AddContent(7, r.Task);
                __builder.CloseElement();
                __builder.CloseElement();
                // The trace row appears for an unfinished run even with no plan yet, showing a
                // spinner and the placeholder text; a finished run with an empty plan gets no row
                // at all.
                if (r.Plan.Length > 0 || !r.Finished)
                {
                    __builder.OpenElement(8, "div");
                    __builder.AddAttribute(9, "class", "trace");
                    if (!r.Finished)
                    {
                        __builder.AddMarkupContent(10, "<span class=\"spin\"></span>");
                    }
                    else
                    {
                        __builder.OpenComponent<global::Syrinix.Components.Icon>(11);
                        __builder.AddComponentParameter(12, "Name", "sparkles");
                        __builder.AddComponentParameter(13, "Size", 13);
                        __builder.CloseComponent();
                    }
                    __builder.OpenElement(14, "span");
                    __builder.AddAttribute(15, "class", "plan");
                    __builder.AddContent(16, r.Plan.Length > 0 ? r.Plan : "Pondering…");
                    __builder.CloseElement();
                    // While running with an estimate, the row shows live elapsed time against the
                    // estimate; once finished it shows the recorded Seconds instead. A running run
                    // with EtaSeconds of 0 shows no time.
                    if (r.EtaSeconds > 0 && !r.Finished)
                    {
                        // Measured from r.Started against DateTime.Now and recomputed only when a
                        // render happens, since nothing here schedules one; started 75.3 seconds
                        // ago, FmtDur gives "1m 15s".
                        var elapsed = (DateTime.Now - r.Started).TotalSeconds;
                        __builder.OpenElement(17, "span");
                        __builder.AddAttribute(18, "class", "better");
                        __builder.AddAttribute(19, "title", "How long this looked like it would take — vs how long it actually took.");
                        __builder.AddContent(20, FmtDur(elapsed));
                        __builder.AddContent(21, "  ·  expected ");
                        __builder.AddContent(22, FmtDur(r.EtaSeconds));
                        __builder.CloseElement();
                    }
                    else if (r.Finished && r.Seconds > 0)
                    {
                        __builder.OpenElement(23, "span");
                        __builder.AddAttribute(24, "class", "better");
                        __builder.AddContent(25, FmtDur(r.Seconds));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                if (r.Steps.Count > 0)
                {
                    __builder.OpenElement(26, "div");
                    __builder.AddAttribute(27, "class", "steps");
                    foreach (var s in r.Steps)
                    {
                        // Read once per step so that the class string and the detail block further
                        // down agree within the same render.
                        var isOpen = open.Contains(s);
                        __builder.OpenElement(28, "div");
                        // Yields for example "step done open" when expanded or "step failed " when
                        // collapsed; the status text itself becomes a CSS class.
                        __builder.AddAttribute(29, "class", "step " + s.Status + " " + (isOpen ? "open" : ""));
                        __builder.OpenElement(30, "button");
                        __builder.AddAttribute(31, "class", "head");
                        // Each button's lambda captures its own step, so a click toggles only that
                        // step; the toggle happens whether or not the chevron is shown.
                        __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(s)));
                        __builder.AddAttribute(33, "title", s.Thought);
                        __builder.OpenElement(34, "span");
                        __builder.AddAttribute(35, "class", "ico");
                        // A working step shows a spinner; any other status shows the icon that
                        // Icon picks from the tool name.
                        if (s.Status == "working")
                        {
                            __builder.AddMarkupContent(36, "<span class=\"spin\"></span>");
                        }
                        else
                        {
                            __builder.OpenComponent<global::Syrinix.Components.Icon>(37);
                            __builder.AddComponentParameter(38, "Name", Icon(s.Tool));
                            __builder.AddComponentParameter(39, "Size", 13);
                            __builder.CloseComponent();
                        }
                        __builder.CloseElement();
                        __builder.AddMarkupContent(40, "\r\n                                    ");
                        __builder.OpenElement(41, "span");
                        __builder.AddAttribute(42, "class", "t");
                        // Falls back to the tool name when the step's title is empty.
                        __builder.AddContent(43, s.Title.Length > 0 ? s.Title : s.Tool);
                        __builder.CloseElement();
                        // blocked and failed take a badge in place of the duration, so their
                        // Seconds are never shown; other statuses show seconds only above zero,
                        // for example 2.36 as "2.4s".
                        if (s.Status == "blocked")
                        {
                            __builder.AddMarkupContent(44, "<span class=\"blocked\">blocked</span>");
                        }
                        else if (s.Status == "failed")
                        {
                            __builder.AddMarkupContent(45, "<span class=\"blocked\">failed</span>");
                        }
                        else if (s.Seconds > 0)
                        {
                            __builder.OpenElement(46, "span");
                            __builder.AddAttribute(47, "class", "dur");
                            __builder.AddContent(48, s.Seconds.ToString("0.0"));
                            __builder.AddContent(49, "s");
                            __builder.CloseElement();
                        }
                        // The chevron appears only when there is something to expand, either code
                        // (even an empty string, since only null is excluded) or non-empty output.
                        if (s.Output.Length > 0 || s.Code != null)
                        {
                            __builder.OpenComponent<global::Syrinix.Components.Icon>(50);
                            __builder.AddComponentParameter(51, "Name", "chevron");
                            __builder.AddComponentParameter(52, "Size", 12);
                            __builder.CloseComponent();
                        }
                        __builder.CloseElement();
                        if (isOpen)
                        {
                            // Code is tested against null while Output is tested by length, so an
                            // empty code string still produces an empty code block when the step
                            // is open.
                            if (s.Code != null)
                            {
                                __builder.OpenElement(53, "pre");
                                __builder.AddAttribute(54, "class", "code");
                                __builder.AddContent(55, s.Code);
                                __builder.CloseElement();
                            }
                            if (s.Output.Length > 0)
                            {
                                __builder.OpenElement(56, "pre");
                                __builder.AddAttribute(57, "class", "result");
                                // Display goes through Copilot.NativeMethods.Truncate with 5000 as
                                // the limit; the step's own Output is not reassigned.
                                __builder.AddContent(58, Copilot.NativeMethods.Truncate(s.Output, 5000));
                                __builder.CloseElement();
                            }
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // A waiting run shows a panel only when it has a Pending step. The headline text
                // comes from r.Question, while Pending decides which controls appear.
                if (r.Status == "waiting")
                {
                    var ask = r.Pending;
                    if (ask != null)
                    {
                        __builder.OpenElement(59, "div");
                        __builder.AddAttribute(60, "class", "approve");
                        // A Pending tool of "ask" gets a free-text box and, if it carries code, a
                        // review block; any other tool gets plain Send, Revise and Cancel buttons.
                        if (ask.Tool == "ask")
                        {
                            __builder.OpenElement(61, "div");
                            __builder.OpenComponent<global::Syrinix.Components.Icon>(62);
                            __builder.AddComponentParameter(63, "Name", "info");
                            __builder.AddComponentParameter(64, "Size", 15);
                            __builder.CloseComponent();
                            __builder.AddContent(65, " ");
                            __builder.OpenElement(66, "strong");
                            __builder.AddContent(67, r.Question);
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(68, "\r\n                                ");
                            __builder.OpenElement(69, "textarea");
                            __builder.AddAttribute(245, "class", "auto");
                            __builder.AddAttribute(246, "rows", "3");
                            __builder.AddAttribute(247, "placeholder", "Your answer…");
                            __builder.AddAttribute(248, "value", BindConverter.FormatValue(question));
                            // Writes question on each input event, the same field the needs_user
                            // input uses, so text typed in one panel is what the other shows.
                            __builder.AddAttribute(249, "oninput", EventCallback.Factory.CreateBinder(this, __value => question = __value, question));
                            __builder.SetUpdatesAttributeName("value");
                            __builder.CloseElement();
                            var code = ask.Code;
                            if (code != null)
                            {
                                __builder.OpenElement(70, "div");
                                __builder.AddAttribute(71, "class", "newcode");
                                __builder.OpenElement(72, "div");
                                __builder.AddContent(73, "A new tool — ");
                                // Counts the pieces between '\n' characters, so a trailing newline
                                // adds one: "a\nb\n" reports 3 lines, and "\r\n" endings count the
                                // same as "\n".
                                __builder.AddContent(74, code.Split('\n').Length);
                                __builder.AddContent(75, " lines. Read it before you approve.");
                                __builder.CloseElement();
                                __builder.OpenElement(76, "pre");
                                __builder.AddAttribute(77, "class", "code");
                                __builder.AddContent(78, code);
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                            __builder.OpenElement(79, "div");
                            __builder.AddAttribute(80, "class", "btnrow");
                            __builder.OpenElement(81, "button");
                            __builder.AddAttribute(82, "class", "pri");
                            // A typed answer is sent as the user's words; an empty box approves.
                            __builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => { if (question.Trim().Length > 0) await Answer(); else Any.CompleteAgentDecision("y"); }));
                            __builder.OpenComponent<global::Syrinix.Components.Icon>(84);
                            __builder.AddComponentParameter(85, "Name", "send");
                            __builder.AddComponentParameter(86, "Size", 13);
                            __builder.CloseComponent();
                            __builder.AddContent(87, " Approve");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(89, " ");
                            __builder.OpenElement(90, "button");
                            __builder.AddAttribute(91, "class", "ghost");
                            // Revise passes "n" and Cancel passes "__ASK__" to
                            // CompleteAgentDecision; those exact strings are all this view sends
                            // for these choices.
                            __builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.CompleteAgentDecision("n")));
                            __builder.AddContent(94, "Revise");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(95, " ");
                            __builder.OpenElement(96, "button");
                            __builder.AddAttribute(97, "class", "ghost");
                            __builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.CompleteAgentDecision("__ASK__")));
                            __builder.AddContent(99, "Cancel");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(100, "div");
                            __builder.OpenComponent<global::Syrinix.Components.Icon>(101);
                            __builder.AddComponentParameter(102, "Name", "shield");
                            __builder.AddComponentParameter(103, "Size", 15);
                            __builder.CloseComponent();
                            __builder.AddContent(104, " ");
                            __builder.OpenElement(105, "strong");
                            __builder.AddContent(106, r.Question);
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(107, "\r\n                                ");
                            __builder.OpenElement(108, "div");
                            __builder.AddAttribute(109, "class", "btnrow");
                            __builder.OpenElement(110, "button");
                            __builder.AddAttribute(111, "class", "pri");
                            // Approval for a tool other than ask passes "y" directly and never
                            // reads question, so any text left in the buffer stays there.
                            __builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.CompleteAgentDecision("y")));
                            __builder.OpenComponent<global::Syrinix.Components.Icon>(113);
                            __builder.AddComponentParameter(114, "Name", "sparkles");
                            __builder.AddComponentParameter(115, "Size", 13);
                            __builder.CloseComponent();
                            __builder.AddContent(116, " Send");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(118, " ");
                            __builder.OpenElement(119, "button");
                            __builder.AddAttribute(120, "class", "ghost");
                            __builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.CompleteAgentDecision("n")));
                            __builder.AddContent(123, "Revise");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(124, " ");
                            __builder.OpenElement(125, "button");
                            __builder.AddAttribute(126, "class", "ghost");
                            __builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.CompleteAgentDecision("__ASK__")));
                            __builder.AddContent(128, "Cancel");
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                }
                // This panel depends on r.Question rather than Pending; a needs_user run whose
                // question is null renders no panel here.
                if (r.Status == "needs_user")
                {
                    var ask = r.Question;
                    if (ask != null)
                    {
                        __builder.OpenElement(129, "div");
                        __builder.AddAttribute(130, "class", "approve");
                        __builder.OpenElement(131, "div");
                        __builder.OpenComponent<global::Syrinix.Components.Icon>(132);
                        __builder.AddComponentParameter(133, "Name", "help");
                        __builder.AddComponentParameter(134, "Size", 15);
                        __builder.CloseComponent();
                        __builder.AddContent(135, " ");
                        __builder.OpenElement(136, "strong");
                        __builder.AddContent(137, ask);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(138, "\r\n                            ");
                        __builder.OpenElement(139, "div");
                        __builder.AddAttribute(140, "class", "btnrow");
                        __builder.OpenElement(141, "input");
                        __builder.AddAttribute(142, "class", "newprofile");
                        // Only the Enter key sends, through OnKeyDown to Answer; the Send button
                        // below reaches Answer the same way.
                        __builder.AddAttribute(143, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
                        __builder.AddAttribute(144, "placeholder", "Type it here and press Enter — it can relay words, but not key codes — copy those (or press the key) yourself.");
                        __builder.AddAttribute(145, "value", BindConverter.FormatValue(question));
                        // The binder writes question on every input event, so the Send button's
                        // disabled state and Answer read the text as typed so far.
                        __builder.AddAttribute(146, "oninput", EventCallback.Factory.CreateBinder(this, __value => question = __value, question));
                        __builder.SetUpdatesAttributeName("value");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(147, "\r\n                                ");
                        __builder.OpenElement(148, "button");
                        __builder.AddAttribute(149, "class", "pri");
                        // Disabled for null, empty or whitespace-only text, which matches the trim
                        // check in Answer.
                        __builder.AddAttribute(150, "disabled", string.IsNullOrWhiteSpace(question));
                        __builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Answer));
                        __builder.AddContent(152, "Send");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(153, "\r\n                                ");
                        __builder.OpenElement(154, "button");
                        __builder.AddAttribute(155, "class", "ghost");
                        // Cancel here passes null, not the "__ASK__" string used by the Cancel
                        // buttons of the waiting panels.
                        __builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.CompleteAgentDecision(null)));
                        __builder.AddContent(157, "Cancel");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                if (r.Files.Count > 0)
                {
                    __builder.OpenElement(158, "div");
                    __builder.AddAttribute(159, "class", "made");
                    foreach (var f in r.Files)
                    {
                        __builder.OpenElement(160, "div");
                        __builder.AddAttribute(161, "class", "built");
                        __builder.OpenComponent<global::Syrinix.Components.Icon>(162);
                        __builder.AddComponentParameter(163, "Name", "doc");
                        __builder.AddComponentParameter(164, "Size", 14);
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(165, " ");
                        __builder.OpenElement(166, "span");
                        __builder.AddAttribute(167, "class", "fname");
                        __builder.AddAttribute(168, "title", f.Path);
                        __builder.AddContent(169, f.Name);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(170, " ");
                        __builder.OpenElement(171, "span");
                        __builder.AddAttribute(172, "class", "dur");
                        __builder.AddContent(173, Copilot.ScreenReader.FormatFileSize(f.Bytes));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(174, "\r\n                                    ");
                        __builder.OpenElement(175, "button");
                        __builder.AddAttribute(176, "class", "ghost");
                        // Open passes false as the second argument; the Show in folder button
                        // below passes true for the same path.
                        __builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.OpenFile(f.Path, false)));
                        __builder.AddContent(178, "Open");
                        __builder.CloseElement();
                        // A path under the Scratch folder, matched as a case-insensitive prefix,
                        // gets Save a copy through SaveCopyAndOpen; any other path gets Show in
                        // folder.
                        if (f.Path.StartsWith(Copilot.LabRunner.Shared.Scratch, StringComparison.OrdinalIgnoreCase))
                        {
                            __builder.OpenElement(179, "button");
                            __builder.AddAttribute(180, "class", "ghost");
                            __builder.AddAttribute(181, "title", "keep permanently instead of temporarily");
                            __builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.SaveCopyAndOpen(f.Path)));
                            __builder.OpenComponent<global::Syrinix.Components.Icon>(183);
                            __builder.AddComponentParameter(184, "Name", "folder");
                            __builder.AddComponentParameter(185, "Size", 13);
                            __builder.CloseComponent();
                            __builder.AddContent(186, " Save a copy");
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(187, "button");
                            __builder.AddAttribute(188, "class", "ghost");
                            __builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.OpenFile(f.Path, true)));
                            __builder.AddContent(190, "Show in folder");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // While giving_up has produced no answer text yet, a lone spinner stands in for
                // the answer.
                if (r.Status == "giving_up" && r.Answer.Length == 0)
                {
                    __builder.AddMarkupContent(191, "<span class=\"spin\"></span>");
                }
                if (r.Answer.Length > 0)
                {
                    __builder.OpenComponent<global::Syrinix.Components.MarkdownView>(192);
                    __builder.AddComponentParameter(193, "Content", r.Answer);
                    // Streaming is true only during giving_up; any other status passes false with
                    // the same text.
                    __builder.AddComponentParameter(194, "Streaming", r.Status == "giving_up");
                    __builder.AddComponentParameter(195, "Class", "answer");
                    __builder.CloseComponent();
                }
                // Sources appear only once the run has finished, capped at the first 10 in list
                // order; a click passes that source's Url to OpenLink.
                if (r.Sources.Count > 0 && r.Finished)
                {
                    __builder.OpenElement(196, "div");
                    __builder.AddAttribute(197, "class", "sources");
                    foreach (var s in r.Sources.Take(10))
                    {
                        __builder.OpenElement(198, "span");
                        __builder.AddAttribute(200, "class", "src");
                        __builder.AddAttribute(199, "title", s.Url);
                        __builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Any.OpenLink(s.Url)));
                        __builder.AddContent(202, "[");
                        __builder.AddContent(203, s.Index);
                        __builder.AddContent(204, "] ");
                        __builder.AddContent(205, s.Name);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // An error stays hidden once the status is "done", even if r.Error is still set;
                // every other status shows it.
                if (r.Error is { } err && r.Status != "done")
                {
                    __builder.OpenElement(206, "div");
                    __builder.AddAttribute(207, "class", "err");
                    __builder.OpenComponent<global::Syrinix.Components.Icon>(208);
                    __builder.AddComponentParameter(209, "Name", "alert");
                    __builder.AddComponentParameter(210, "Size", 16);
                    __builder.CloseComponent();
                    __builder.OpenElement(211, "span");
                    __builder.AddAttribute(212, "class", "msg");
                    __builder.AddContent(213, err);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.OpenElement(214, "div");
            __builder.AddAttribute(215, "class", "actions");
            // The bar looks only at the last run. An unfinished last run gets only Stop. Otherwise
            // the bar shows Back, Chat and New chat, with Copy added when the last answer is
            // non-empty; an empty Runs list leaves current null and also takes this path, without
            // Copy.
            var current = Runs.LastOrDefault();
            if (current is { Finished: false })
            {
                __builder.OpenElement(216, "button");
                __builder.AddAttribute(217, "class", "ghost");
                __builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Any.CancelSession));
                __builder.OpenComponent<global::Syrinix.Components.Icon>(219);
                __builder.AddComponentParameter(220, "Name", "stop");
                __builder.AddComponentParameter(221, "Size", 13);
                __builder.CloseComponent();
                __builder.AddContent(222, " Stop");
                __builder.CloseElement();
            }
            else
            {
                if (current?.Answer is { Length: > 0 })
                {
                    __builder.OpenElement(223, "button");
                    __builder.AddAttribute(224, "class", "ghost");
                    __builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
                    __builder.OpenComponent<global::Syrinix.Components.Icon>(226);
                    __builder.AddComponentParameter(227, "Name", "copy");
                    __builder.AddComponentParameter(228, "Size", 14);
                    __builder.CloseComponent();
                    __builder.AddContent(229, " Copy");
                    __builder.CloseElement();
                }
                // Back is a plain DOM onclick that calls history.back() in the browser rather than
                // a Blazor event handler.
                __builder.AddMarkupContent(230, "\r\n                <a class=\"ghost linklike\" onclick=\"history.back()\"><svg class=\"ic\" width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><path d=\"M22 13.006V19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2v-5.994\"></path><polyline points=\"14 8.003 12 10.007 10 8.003\"></polyline><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"10\"></line><path d=\"M7.922 4.325a2 2 0 0 1 1.765-1.064h4.635a2 2 0 0 1 1.765 1.064l2.232 4.678\"></path></svg> Back</a>");
                __builder.OpenElement(231, "button");
                __builder.AddAttribute(232, "class", "ghost");
                __builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Chat));
                __builder.OpenComponent<global::Syrinix.Components.Icon>(235);
                __builder.AddComponentParameter(236, "Name", "help");
                __builder.AddComponentParameter(237, "Size", 14);
                __builder.CloseComponent();
                __builder.AddContent(238, " Chat");
                __builder.CloseElement();
                __builder.AddMarkupContent(239, "\r\n                ");
                __builder.OpenElement(240, "button");
                __builder.AddAttribute(241, "class", "ghost");
                // New chat goes to ResetAgents on the controller, while Chat above raises OnChat
                // to the parent instead.
                __builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Any.ResetAgents));
                __builder.AddContent(244, "New chat");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998

    /// <summary>
    /// The parent owns this list; the component only reads it, on every render and again inside
    /// Copy.
    /// </summary>
    [Parameter, EditorRequired] public List<Services.Anywhere.AgentRun> Runs { get; set; }
    /// <summary>
    /// Raised by the Chat button; when the parent binds nothing, invoking it just completes.
    /// </summary>
    [Parameter] public EventCallback OnChat { get; set; }
    /// <summary>
    /// The controller that receives every decision and every file, link, copy, cancel and reset
    /// action from this view.
    /// </summary>
    [Inject] private Copilot.AnywhereController Any { get; set; } = null!;

    /// <summary>
    /// Remove returns false when the step was not expanded, so this single line flips the state
    /// either way.
    /// </summary>
    private void Toggle(Services.Anywhere.AgentStep s)
    {
        if (!open.Remove(s)) open.Add(s);
    }

    /// <summary>
    /// Sends the text as the oninput binder last stored it in question; other keys do nothing here.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await Answer();
    }

    /// <summary>
    /// Trims first, so "  yes " goes out as "yes", and all-whitespace text sends nothing. The
    /// buffer is emptied before the hand-over, so the box renders empty on the next pass.
    /// </summary>
    private async Task Answer()
    {
        var txt = question.Trim();
        if (txt.Length == 0) return;
        question = "";
        Any.CompleteAgentDecision(txt);
    }

    /// <summary>
    /// Looks up the last run again at click time, since Runs may have changed after the button was
    /// drawn, and copies only a non-empty answer through CheckCopyAsync.
    /// </summary>
    private async Task Copy()
    {
        var r = Runs.LastOrDefault();
        if (r is { Answer: { Length: > 0 } }) await Any.CheckCopyAsync(r.Answer);
    }

    private Task Chat() => OnChat.InvokeAsync();

    /// <summary>
    /// Picks a unit by size: 42.37 gives "42.4s", 125 gives "2m 5s" (125/60 truncates to 2, 125%60
    /// is 5), and 5400 gives "1.5h". The branch is chosen before rounding, so 59.97 shows "60.0s",
    /// and the decimal sign follows the current culture.
    /// </summary>
    private static string FmtDur(double s) =>
        s < 60 ? s.ToString("0.0") + "s"
        : s < 3600 ? (int)(s / 60) + "m " + (int)(s % 60) + "s"
        : (s / 3600).ToString("0.0") + "h";

    /// <summary>
    /// Maps a step's tool name to an icon name; any tool not listed, including an empty name, shows
    /// sparkles.
    /// </summary>
    private static string Icon(string tool) => tool switch
    {
        "ask" => "info",
        "ask_user" => "help",
        "open_app" => "grid",
        "remember" => "flag",
        "recall" => "search",
        "copy" => "copy",
        _ => "sparkles",
    };
    }
}
