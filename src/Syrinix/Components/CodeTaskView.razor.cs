/*
 * Renders one coding task as a Blazor component: a header with state, project, change totals,
 * device, mode buttons and controls, then a scrolling list of the task's items, then a composer
 * for follow-up questions. Items are read only through Snapshot, which deep-copies Task.Items
 * under a lock on the task, so rendering never touches the live list that other threads write.
 * CodeTaskManager activity events go to OnTaskUpdated, which throttles them into one delayed
 * refresh. User actions go back to CodeTaskManager through Run or Ask, and any exception message
 * is passed to the OnError callback. The handler is registered in OnParametersSet and removed in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Syrinix.Services.Code;
using Assets;
using Copilot;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RenderMsg = (string Mode, string Label, string Hint);

namespace Syrinix.Components;

public class CodeTaskView : ComponentBase, IDisposable
{
	/// <summary>
	/// One entry per mode button, in display order: the mode value compared with Task.Mode and
	/// passed to SetMode, the button text, and its tooltip.
	/// </summary>
	private static readonly RenderMsg[] RenderMsgs = [(UiText.Ask(), UiText.AskModeLabel(),
													   UiText.AskModeHint()),
													  (UiText.SecondMode(), UiText.SecondModeLabel(),
													   UiText.SecondModeHint()),
													  (UiText.ThirdMode(), UiText.ThirdModeLabel(),
													   UiText.ThirdModeHint())];

	private ElementReference _itemsElement;
	/// <summary>
	/// True while a delayed refresh is scheduled. Activity events that arrive in that window are
	/// dropped, because the scheduled refresh reads the latest items anyway.
	/// </summary>
	private bool _polling;
	/// <summary>
	/// Composer text, kept in step with the textarea on every input event so the send button's
	/// disabled state is re-evaluated as the user types.
	/// </summary>
	private string _answer = UiText.Empty;
	/// <summary>
	/// Deep-copied, non-archived items that the render pass reads. Only Snapshot replaces it.
	/// </summary>
	private List<JsonObject> _turns = new();

	[Parameter][EditorRequired] public CodeTask Task { get; set; } = null!;
	[Parameter] public EventCallback<CodeTask> OnContinue { get; set; }
	[Parameter] public EventCallback<string> OnError { get; set; }
	[Inject] private CodeTaskManager Tasks { get; set; } = null!;

	/// <summary>
	/// A pending count above zero wins over everything else, then Busy, and only then the raw
	/// Task.State string is used as the CSS suffix. For example, Pending = 2 with Busy true still
	/// yields the pending class.
	/// </summary>
	private string StateClass => Task.Pending > 0 ? UiText.Pending() : Task.Busy ? UiText.Running() : Task.State;
	/// <summary>
	/// The checks run in a fixed order: pending count, then succeeded, then busy, then failed, then
	/// idle. A succeeded task that is still busy shows the succeeded text, and Pending = 3 shows
	/// "3" followed by the pending suffix.
	/// </summary>
	private string StateText => Task.Pending > 0 ? $"{Task.Pending}{UiText.PendingSuffix()}" : Task.State == UiText.Succeeded() ? UiText.SucceededText() : Task.Busy ? UiText.BusyText() : Task.State == UiText.Failed() ? UiText.FailedText() : UiText.IdleText();

	/// <summary>
	/// Reads a JSON number of any width as an int. Nulls, objects, arrays and values that are not
	/// numbers give 0. A long is narrowed with an unchecked cast. A double is rounded with
	/// Math.Round's default to-even rule, so 2.5 becomes 2 and 3.7 becomes 4.
	/// </summary>
	private static int ToInt(JsonNode? v) => v is not JsonValue jv ? 0 : jv.TryGetValue<int>(out var i) ? i : jv.TryGetValue<long>(out var l) ? (int)l : jv.TryGetValue<double>(out var d) ? (int)Math.Round(d) : 0;

	/// <summary>
	/// Maps a request status to its label. Any status that matches none of the listed values, null
	/// included, falls through to the approved text.
	/// </summary>
	private static string RequestStatusText(string? s) => s == UiText.Pending() ? UiText.RequestPendingText()
									   : s == UiText.Reject() ? UiText.RequestRejectedText()
									   : s == UiText.ApproveAlways() ? UiText.RequestAlwaysText()
									   : s == UiText.Cancelled() ? UiText.RequestCancelledText()
									   : s == UiText.Error() ? UiText.ErrorText() : UiText.RequestApprovedText();

	/// <summary>
	/// Runs on first render and whenever the parent passes new parameters, so a change of Task gets
	/// a fresh snapshot at once.
	/// </summary>
	protected override void OnParametersSet()
	{
		_turns = Snapshot();
		// Removing before adding stops repeated parameter updates from stacking copies of the same
		// handler. OnTaskUpdated compares against the current Task, so the single registration
		// follows a parameter change.
		Tasks.RemoveActivityHandler(OnTaskUpdated);
		Tasks.AddActivityHandler(OnTaskUpdated);
	}

	/// <summary>
	/// Locking on the task object keeps the filter and clone consistent with writers that lock the
	/// same object. Items with no type key read as null and are kept, and only the archived type is
	/// dropped.
	/// </summary>
	private List<JsonObject> Snapshot() { lock (Task) return Task.Items.Where(i => (string?)i[UiText.TypeKey()] != UiText.ArchivedType()).Select(i => (JsonObject)i.DeepClone()).ToList(); }

	/// <summary>
	/// Throttles activity to at most one refresh per 250 ms window: the first event for this task
	/// sets _polling and schedules the work, and later events are ignored until it runs.
	/// InvokeAsync moves the refresh onto the component's dispatcher before StateHasChanged. The
	/// fully qualified name is needed because the Task property hides the Task type inside this
	/// class.
	/// </summary>
	private void OnTaskUpdated(CodeTask t, JsonObject _) { if (t != Task || _polling) return; _polling = true; System.Threading.Tasks.Task.Delay(250).ContinueWith(_ => InvokeAsync(() => { _polling = false; _turns = Snapshot(); StateHasChanged(); })); }

	/// <summary>
	/// Wraps the synchronous manager calls so a thrown exception reaches the parent as its message
	/// instead of escaping the event handler. Returning Task lets EventCallback await it.
	/// </summary>
	private async Task Run(Action action) { try { action(); } catch (Exception e) { await OnError.InvokeAsync(e.Message); } }

	private Task SetMode(string mode) => Run(() => Tasks.SetTaskMode(Task, mode));

	private Task Stop() => Run(() => Tasks.CancelTask(Task));

	/// <summary>
	/// Only a reject sends a reason. Approve and approve-always send null for both the reason and
	/// the payload.
	/// </summary>
	private Task Resolve(string? id, string resolution) => Run(() => Tasks.CompleteRequest(Task, id, resolution, resolution == UiText.Reject() ? UiText.RejectReason() : null, null));

	/// <summary>
	/// Answers a question item by approving its request with a one-entry object that maps the
	/// question text (the group) to the chosen option label.
	/// </summary>
	private Task Answer(string? id, string key, string value) => Run(() => Tasks.CompleteRequest(Task, id, UiText.Approve(), null, new JsonObject { [key] = value }));

	private Task Continue() => OnContinue.InvokeAsync(Task);

	/// <summary>
	/// The input is trimmed, and blank text does nothing. The composer is cleared before awaiting
	/// so it empties at once; if the turn throws, the question is put back so the user can retry,
	/// and the error is reported.
	/// </summary>
	private async Task Ask() { var q = _answer.Trim(); if (q.Length == 0) return; _answer = UiText.Empty; try { await Tasks.RunTurnAsync(Task, q, false); } catch (Exception e) { _answer = q; await OnError.InvokeAsync(e.Message); } }

	/// <summary>
	/// Opens the project folder with the shell, wrapping the path in the quote text so paths with
	/// spaces stay one argument. Any launch failure is swallowed, so the click has no effect and
	/// reports nothing.
	/// </summary>
	private void Open() { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UiText.FileBrowser(), string.Concat(UiText.Quote(), Task.Project, UiText.Quote())) { UseShellExecute = true }); } catch { } }

	/// <summary>
	/// Unregisters the activity handler so a disposed component is no longer called back by the
	/// manager.
	/// </summary>
	public void Dispose() => Tasks.RemoveActivityHandler(OnTaskUpdated);

	/// <summary>
	/// Sequence numbers are fixed constants, one per call site, which Blazor's diffing relies on.
	/// The item renderers use 71 to 239, so the composer continues at 240. New calls need unused
	/// constants, never computed ones.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, UiText.Div());
		builder.AddAttribute(1, UiText.ClassAttribute(), UiText.ViewClass());
		builder.OpenElement(2, UiText.Div());
		builder.AddAttribute(3, UiText.ClassAttribute(), UiText.HeaderClass());
		builder.OpenElement(4, UiText.Span());
		builder.AddAttribute(5, UiText.ClassAttribute(), UiText.StateClassPrefix() + StateClass);
		builder.AddContent(6, StateText);
		builder.CloseElement();
		builder.AddMarkupContent(7, UiText.SpacerMarkup());
		builder.OpenElement(8, UiText.Span());
		builder.AddAttribute(9, UiText.ClassAttribute(), UiText.ProjectClass());
		builder.AddAttribute(10, UiText.Title(), Task.Project);
		builder.OpenComponent<Icon>(11);
		builder.AddComponentParameter(12, UiText.IconNameParameter(), UiText.FolderIcon());
		builder.AddComponentParameter(13, UiText.IconSizeParameter(), 13);
		builder.CloseComponent();
		builder.AddContent(14, Task.ProjectName);
		builder.CloseElement();

		// The totals span appears only when the file count is above zero. A missing Total, or a
		// missing key, reads as 0 through ToInt.
		var total = Task.Total;
		if (total != null && ToInt(total[UiText.FileCount()]) > 0)
		{
			builder.OpenElement(15, UiText.Span());
			builder.AddAttribute(16, UiText.ClassAttribute(), UiText.TotalClass());
			builder.AddContent(17, ToInt(total[UiText.FileCount()]));
			builder.AddContent(18, UiText.FilesSuffix());
			builder.OpenElement(19, UiText.Strong());
			builder.AddAttribute(20, UiText.ClassAttribute(), UiText.Added());
			builder.AddContent(21, UiText.PlusSign());
			builder.AddContent(22, ToInt(total[UiText.Added()]));
			builder.CloseElement();
			builder.AddContent(23, UiText.Space());
			builder.OpenElement(24, UiText.Strong());
			builder.AddAttribute(25, UiText.ClassAttribute(), UiText.Removed());
			builder.AddMarkupContent(26, UiText.MinusMarkup());
			builder.AddContent(27, ToInt(total[UiText.Removed()]));
			builder.CloseElement();
			builder.CloseElement();
		}

		// The device span is skipped for both a null and an empty device string.
		var device = Task.Device;
		if (device != null && device.Length > 0)
		{
			builder.OpenElement(28, UiText.Span());
			builder.AddAttribute(29, UiText.ClassAttribute(), UiText.DeviceClass());
			builder.AddAttribute(30, UiText.Title(), UiText.DeviceTitle());
			builder.OpenComponent<Icon>(31);
			builder.AddComponentParameter(32, UiText.IconNameParameter(), UiText.DeviceIcon());
			builder.AddComponentParameter(33, UiText.IconSizeParameter(), 13);
			builder.CloseComponent();
			builder.AddContent(34, device);
			builder.CloseElement();
		}

		builder.AddMarkupContent(35, UiText.HeaderGapMarkup());
		builder.OpenElement(36, UiText.Div());
		builder.AddAttribute(37, UiText.ClassAttribute(), UiText.ModeBarClass());
		// Each iteration reuses the same sequence numbers, as loops in a render tree may. The
		// lambda captures that iteration's mode, so every button sets its own mode.
		foreach (var (mode, label, hint) in RenderMsgs)
		{
			builder.OpenElement(38, UiText.Button());
			// Only the button whose mode equals Task.Mode gets the active class.
			builder.AddAttribute(39, UiText.ClassAttribute(), Task.Mode == mode ? UiText.ActiveClass() : UiText.Empty);
			builder.AddAttribute(40, UiText.Title(), hint);
			builder.AddAttribute(41, UiText.OnClick(), EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(mode)));
			builder.AddContent(42, label);
			builder.CloseElement();
		}
		builder.CloseElement();

		// A busy task offers Stop, which cancels it through the manager. An idle one offers
		// Continue, which hands the task to the parent's OnContinue callback.
		if (Task.Busy)
		{
			builder.OpenElement(43, UiText.Button());
			builder.AddAttribute(44, UiText.ClassAttribute(), UiText.IconButtonClass());
			builder.AddAttribute(45, UiText.OnClick(), EventCallback.Factory.Create<MouseEventArgs>(this, Stop));
			builder.OpenComponent<Icon>(46);
			builder.AddComponentParameter(47, UiText.IconNameParameter(), UiText.StopIcon());
			builder.AddComponentParameter(48, UiText.IconSizeParameter(), 14);
			builder.CloseComponent();
			builder.AddContent(49, UiText.StopText());
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(50, UiText.Button());
			builder.AddAttribute(51, UiText.ClassAttribute(), UiText.IconButtonClass());
			builder.AddAttribute(52, UiText.Title(), UiText.ContinueTitle());
			builder.AddAttribute(53, UiText.OnClick(), EventCallback.Factory.Create<MouseEventArgs>(this, Continue));
			builder.OpenComponent<Icon>(54);
			builder.AddComponentParameter(55, UiText.IconNameParameter(), UiText.ContinueIcon());
			builder.AddComponentParameter(56, UiText.IconSizeParameter(), 14);
			builder.CloseComponent();
			builder.AddContent(57, UiText.ContinueText());
			builder.CloseElement();
		}

		builder.OpenElement(58, UiText.Button());
		builder.AddAttribute(59, UiText.ClassAttribute(), UiText.IconButtonClass());
		builder.AddAttribute(60, UiText.Title(), UiText.OpenFolderTitle());
		builder.AddAttribute(61, UiText.OnClick(), EventCallback.Factory.Create<MouseEventArgs>(this, Open));
		builder.OpenComponent<Icon>(62);
		builder.AddComponentParameter(63, UiText.IconNameParameter(), UiText.FolderIcon());
		builder.AddComponentParameter(64, UiText.IconSizeParameter(), 14);
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();

		builder.AddMarkupContent(65, UiText.DividerMarkup());
		builder.OpenElement(66, UiText.Div());
		builder.AddAttribute(67, UiText.ClassAttribute(), UiText.ScrollClass());
		// Stores the scrolling container's element reference in _itemsElement each time it
		// renders.
		builder.AddElementReferenceCapture(68, element => _itemsElement = element);
		builder.OpenElement(69, UiText.Div());
		builder.AddAttribute(70, UiText.ClassAttribute(), UiText.ItemsClass());
		// Iterates the snapshot rather than Task.Items, so a concurrent write cannot change the
		// list mid-render.
		foreach (var item in _turns)
			RenderItem(builder, item);
		builder.CloseElement();
		builder.CloseElement();

		builder.AddMarkupContent(240, UiText.DividerMarkup());
		builder.OpenElement(241, UiText.Div());
		builder.AddAttribute(242, UiText.ClassAttribute(), UiText.ComposerClass());
		builder.OpenElement(243, UiText.Textarea());
		builder.AddAttribute(244, UiText.Rows(), UiText.ComposerRows());
		builder.AddAttribute(245, UiText.Placeholder(), Task.Busy ? UiText.BusyPlaceholder() : UiText.IdlePlaceholder());
		// The textarea is disabled while the task is busy, matching the send button below.
		builder.AddAttribute(246, UiText.Disabled(), Task.Busy);
		builder.AddAttribute(247, UiText.Value(), BindConverter.FormatValue(_answer));
		// Manual two-way binding: oninput writes _answer on each keystroke, and
		// SetUpdatesAttributeName tells the renderer that this event updates value, so it does not
		// overwrite what the user is typing.
		builder.AddAttribute(248, UiText.OnInput(), EventCallback.Factory.CreateBinder(this, value => _answer = value, _answer));
		builder.SetUpdatesAttributeName(UiText.Value());
		builder.CloseElement();
		builder.AddMarkupContent(249, UiText.SpacerMarkup());
		builder.OpenElement(250, UiText.Button());
		builder.AddAttribute(251, UiText.ClassAttribute(), UiText.SendButtonClass());
		// Disabled while busy or while the text is blank. Ask trims and checks again, so
		// whitespace can never be sent.
		builder.AddAttribute(252, UiText.Disabled(), Task.Busy || string.IsNullOrWhiteSpace(_answer));
		builder.AddAttribute(253, UiText.OnClick(), EventCallback.Factory.Create<MouseEventArgs>(this, Ask));
		builder.OpenComponent<Icon>(254);
		builder.AddComponentParameter(255, UiText.IconNameParameter(), UiText.SendIcon());
		builder.AddComponentParameter(256, UiText.IconSizeParameter(), 15);
		builder.CloseComponent();
		builder.AddContent(257, UiText.SendText());
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Dispatches on the item's type string, and any unknown or missing type renders nothing.
	/// Request items are matched on UiText.Ask(), the same value as the first mode.
	/// </summary>
	private void RenderItem(RenderTreeBuilder builder, JsonObject item)
	{
		var type = (string?)item[UiText.TypeKey()];
		// seq becomes each item's element key, so it must be unique among items, since Blazor
		// rejects duplicate sibling keys. A missing seq reads as 0.
		var seq = ToInt(item[UiText.SeqKey()]);
		if (type == UiText.UserType()) RenderUserItem(builder, item, seq);
		else if (type == UiText.Text()) RenderTextItem(builder, item, seq);
		else if (type == UiText.ToolType()) RenderToolItem(builder, item, seq);
		else if (type == UiText.Turn()) RenderTurnItem(builder, item, seq);
		else if (type == UiText.NoteType()) RenderNoteItem(builder, item, seq);
		else if (type == UiText.ErrorType()) RenderErrorItem(builder, item, seq);
		else if (type == UiText.Ask()) RenderRequestItem(builder, item, seq);
		else if (type == UiText.Question()) RenderQuestionItem(builder, item, seq);
	}

	private static void RenderUserItem(RenderTreeBuilder builder, JsonObject item, int seq)
	{
		builder.OpenElement(71, UiText.Div());
		builder.AddAttribute(72, UiText.ClassAttribute(), UiText.UserItemClass());
		// Keying by seq lets the diff match each item's DOM element across refreshes instead of by
		// position, even when items are inserted before it.
		builder.SetKey(seq);
		builder.OpenElement(73, UiText.Div());
		builder.AddContent(74, (string?)item[UiText.Text()]);
		builder.CloseElement();
		builder.CloseElement();
	}

	private static void RenderTextItem(RenderTreeBuilder builder, JsonObject item, int seq)
	{
		builder.OpenElement(75, UiText.Div());
		builder.AddAttribute(76, UiText.ClassAttribute(), UiText.TextItemClass());
		builder.SetKey(seq);
		builder.OpenComponent<MarkdownView>(77);
		builder.AddComponentParameter(78, UiText.MarkdownTextParameter(), (string?)item[UiText.Text()] ?? UiText.Empty);
		// Any non-null value under the streaming key counts as streaming, even false.
		builder.AddComponentParameter(79, UiText.MarkdownStreamingParameter(), item[UiText.StreamingKey()] != null);
		builder.CloseComponent();
		builder.CloseElement();
	}

	private static void RenderErrorItem(RenderTreeBuilder builder, JsonObject item, int seq)
	{
		builder.OpenElement(80, UiText.Details());
		builder.AddAttribute(81, UiText.ClassAttribute(), UiText.ErrorItemClass());
		// The key keeps a details element, and its open or closed state, attached to the same item
		// across refreshes.
		builder.SetKey(seq);
		builder.OpenElement(82, UiText.Summary());
		builder.OpenComponent<Icon>(83);
		builder.AddComponentParameter(84, UiText.IconNameParameter(), UiText.WarningIcon());
		builder.AddComponentParameter(85, UiText.IconSizeParameter(), 14);
		builder.CloseComponent();
		builder.AddContent(86, UiText.ErrorTitle());
		builder.CloseElement();
		builder.OpenElement(87, UiText.Pre());
		builder.AddContent(88, (string?)item[UiText.Text()]);
		builder.CloseElement();
		builder.CloseElement();
	}

	private static void RenderToolItem(RenderTreeBuilder builder, JsonObject item, int seq)
	{
		var status = (string?)item[UiText.StatusKey()];
		builder.OpenElement(89, UiText.Details());
		// The class is the prefix plus the status, then the expanded marker whenever the expanded
		// key is present with any non-null value. A null status leaves just the prefix.
		builder.AddAttribute(90, UiText.ClassAttribute(), UiText.ToolItemClassPrefix() + status + UiText.Space() + (item[UiText.Expanded()] != null ? UiText.Expanded() : UiText.Empty));
		builder.SetKey(seq);
		builder.OpenElement(91, UiText.Summary());
		builder.OpenElement(92, UiText.Span());
		builder.AddAttribute(93, UiText.ClassAttribute(), UiText.ToolStatusClass());
		// Any status not listed, null included, shows the fail symbol.
		builder.AddContent(94, status == UiText.Running() ? UiText.RunningSymbol()
							 : status == UiText.Ok() ? UiText.OkSymbol()
							 : status == UiText.Skipped() ? UiText.SkippedSymbol()
							 : status == UiText.Error() ? UiText.ErrorSymbol() : UiText.FailSymbol());
		builder.CloseElement();
		builder.AddMarkupContent(95, UiText.GapMarkup());
		builder.OpenElement(96, UiText.Strong());
		// Uses the title, or the name when there is no title.
		builder.AddContent(97, (string?)item[UiText.Title()] ?? (string?)item[UiText.NameKey()]);
		builder.CloseElement();
		builder.AddMarkupContent(98, UiText.GapMarkup());
		builder.OpenElement(99, UiText.Code());
		builder.AddContent(100, (string?)item[UiText.DetailKey()]);
		builder.CloseElement();
		// Shows the +/- counts when either count is positive. Each side still shows its own value,
		// including 0.
		if (ToInt(item[UiText.Added()]) > 0 || ToInt(item[UiText.Removed()]) > 0)
		{
			builder.OpenElement(101, UiText.Span());
			builder.AddAttribute(102, UiText.ClassAttribute(), UiText.ToolTotalClass());
			builder.OpenElement(103, UiText.Strong());
			builder.AddAttribute(104, UiText.ClassAttribute(), UiText.Added());
			builder.AddContent(105, UiText.PlusSign());
			builder.AddContent(106, ToInt(item[UiText.Added()]));
			builder.CloseElement();
			builder.AddContent(107, UiText.Space());
			builder.OpenElement(108, UiText.Strong());
			builder.AddAttribute(109, UiText.ClassAttribute(), UiText.Removed());
			builder.AddMarkupContent(110, UiText.MinusMarkup());
			builder.AddContent(111, ToInt(item[UiText.Removed()]));
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();

		// The body has a fixed precedence: a steps array wins, then a diff array, then non-empty
		// output. Only one of them renders, even if an item carries several.
		if (item[UiText.StepsKey()] is JsonArray steps)
		{
			builder.OpenElement(112, UiText.List());
			builder.AddAttribute(113, UiText.ClassAttribute(), UiText.StepsClass());
			foreach (var step in steps.OfType<JsonObject>())
			{
				builder.OpenElement(114, UiText.ListItem());
				// Each step's own status string is used directly as its class, and a missing
				// status gives no class.
				builder.AddAttribute(115, UiText.ClassAttribute(), (string?)step[UiText.StatusKey()]);
				builder.AddContent(116, (string?)step[UiText.Text()]);
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		else if (item[UiText.DiffKey()] is JsonArray diff)
		{
			builder.OpenElement(117, UiText.Div());
			builder.AddAttribute(118, UiText.ClassAttribute(), UiText.DiffClass());
			// Null diff entries become empty lines. The hunk prefix is tested before the '+' and
			// '-' checks, so a line matching it gets the hunk class even if it also begins with
			// one of those signs.
			foreach (var line in diff.Select(n => (string?)n ?? UiText.Empty))
			{
				builder.OpenElement(119, UiText.Div());
				builder.AddAttribute(120, UiText.ClassAttribute(), line.StartsWith(UiText.HunkPrefix()) ? UiText.HunkClass()
											  : line.StartsWith('+') ? UiText.AddedLineClass()
											  : line.StartsWith('-') ? UiText.RemovedLineClass() : UiText.Empty);
				builder.AddContent(121, line);
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		else
		{
			var output = (string?)item[UiText.OutputKey()];
			if (output != null && output.Length > 0)
			{
				builder.OpenElement(122, UiText.Pre());
				builder.AddContent(123, output);
				builder.CloseElement();
			}
		}
		builder.CloseElement();
	}

	private void RenderRequestItem(RenderTreeBuilder builder, JsonObject item, int seq)
	{
		// The status is compared once here. The raw status is still used below for the class
		// suffix and the label.
		var pending = (string?)item[UiText.StatusKey()] == UiText.Pending();
		builder.OpenElement(124, UiText.Div());
		builder.AddAttribute(125, UiText.ClassAttribute(), UiText.RequestClassPrefix() + (string?)item[UiText.StatusKey()]);
		builder.SetKey(seq);
		builder.OpenElement(126, UiText.Div());
		builder.AddAttribute(127, UiText.ClassAttribute(), UiText.RequestHeadClass());
		builder.OpenComponent<Icon>(128);
		builder.AddComponentParameter(129, UiText.IconNameParameter(), pending ? UiText.QuestionIcon() : UiText.CheckIcon());
		builder.AddComponentParameter(130, UiText.IconSizeParameter(), 16);
		builder.CloseComponent();
		builder.OpenElement(131, UiText.Span());
		builder.AddAttribute(132, UiText.ClassAttribute(), UiText.Label());
		builder.AddContent(133, RequestStatusText((string?)item[UiText.StatusKey()]));
		builder.CloseElement();
		builder.OpenElement(134, UiText.Strong());
		builder.AddContent(135, (string?)item[UiText.Title()]);
		builder.CloseElement();
		builder.CloseElement();

		// The detail line appears only when the show-detail flag is true. A missing flag counts as
		// false.
		if (((bool?)item[UiText.ShowDetailKey()]).GetValueOrDefault())
		{
			builder.OpenElement(136, UiText.Div());
			builder.AddAttribute(137, UiText.ClassAttribute(), UiText.RequestDetailClass());
			builder.AddContent(138, UiText.DetailPrefix());
			builder.AddContent(139, (string?)item[UiText.DetailKey()]);
			builder.CloseElement();
		}

		// The preview is shown only while the request is pending and the preview is non-empty, so
		// it disappears once the request is resolved.
		if (pending)
		{
			var preview = (string?)item[UiText.PreviewKey()];
			if (preview != null && preview.Length > 0)
			{
				builder.OpenElement(140, UiText.Pre());
				builder.AddAttribute(141, UiText.ClassAttribute(), UiText.PreviewClass());
				builder.AddContent(142, preview);
				builder.CloseElement();
			}
		}

		if (pending)
		{
			builder.OpenElement(143, UiText.Div());
			builder.AddAttribute(144, UiText.ClassAttribute(), UiText.ActionsClass());
			builder.OpenElement(145, UiText.Button());
			builder.AddAttribute(146, UiText.ClassAttribute(), UiText.PrimaryButtonClass());
			// The closures capture this item, which is a snapshot copy, so the id is read from
			// that copy when the button is clicked.
			builder.AddAttribute(147, UiText.OnClick(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolve((string?)item[UiText.IdKey()], UiText.Approve())));
			builder.AddContent(148, UiText.ApproveText());
			builder.CloseElement();
			// The approve-always button is offered only when the item itself sets that flag.
			if (((bool?)item[UiText.ApproveAlways()]).GetValueOrDefault())
			{
				builder.OpenElement(149, UiText.Button());
				builder.AddAttribute(150, UiText.ClassAttribute(), UiText.IconButtonClass());
				builder.AddAttribute(151, UiText.OnClick(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolve((string?)item[UiText.IdKey()], UiText.ApproveAlways())));
				builder.AddContent(152, UiText.ApproveAlwaysText());
				builder.CloseElement();
			}
			builder.OpenElement(153, UiText.Button());
			builder.AddAttribute(154, UiText.ClassAttribute(), UiText.IconButtonClass());
			// Reject goes through Resolve, which attaches the fixed reject reason.
			builder.AddAttribute(155, UiText.OnClick(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolve((string?)item[UiText.IdKey()], UiText.Reject())));
			builder.AddContent(156, UiText.RejectText());
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	private void RenderQuestionItem(RenderTreeBuilder builder, JsonObject item, int seq)
	{
		var pending = (string?)item[UiText.StatusKey()] == UiText.Pending();
		builder.OpenElement(157, UiText.Div());
		// Unlike request items, the class suffix is only ever the pending value or empty, whatever
		// the actual status.
		builder.AddAttribute(158, UiText.ClassAttribute(), UiText.RequestClassPrefix() + (pending ? UiText.Pending() : UiText.Empty));
		builder.SetKey(seq);
		builder.OpenElement(159, UiText.Div());
		builder.AddAttribute(160, UiText.ClassAttribute(), UiText.RequestHeadClass());
		builder.OpenComponent<Icon>(161);
		builder.AddComponentParameter(162, UiText.IconNameParameter(), UiText.QuestionsIcon());
		builder.AddComponentParameter(163, UiText.IconSizeParameter(), 16);
		builder.CloseComponent();
		builder.OpenElement(164, UiText.Span());
		builder.AddAttribute(165, UiText.ClassAttribute(), UiText.Label());
		builder.AddContent(166, pending ? UiText.QuestionsPendingText() : UiText.QuestionsAnsweredText());
		builder.CloseElement();
		builder.CloseElement();

		// A missing or non-array questions field renders the header with no groups, and the same
		// fallback applies to options below.
		var groups = item[UiText.QuestionsKey()] as JsonArray ?? new JsonArray();
		foreach (var groupNode in groups.OfType<JsonObject>())
		{
			// The question text serves three roles: the heading, the key into the recorded
			// answers, and the key of the answer payload. Two groups with the same text therefore
			// share one answer.
			var group = (string?)groupNode[UiText.Question()] ?? UiText.Empty;
			builder.OpenElement(167, UiText.GroupTitleTag());
			builder.AddAttribute(168, UiText.ClassAttribute(), UiText.GroupTitleClass());
			builder.AddContent(169, group);
			builder.CloseElement();
			builder.AddMarkupContent(170, UiText.GapMarkup());
			builder.OpenElement(171, UiText.Div());
			builder.AddAttribute(172, UiText.ClassAttribute(), UiText.ActionsClass());
			var options = groupNode[UiText.OptionsKey()] as JsonArray ?? new JsonArray();
			foreach (var option in options.OfType<JsonObject>())
			{
				var value = (string?)option[UiText.Label()] ?? UiText.Empty;
				// An option is marked selected when the recorded answer for this group equals its
				// label. With no answers object the lookup is null, so nothing is selected.
				var selected = (string?)item[UiText.AnswersKey()]?[group] == value;
				builder.OpenElement(173, UiText.Button());
				builder.AddAttribute(174, UiText.ClassAttribute(), UiText.OptionClassPrefix() + (selected ? UiText.SelectedSuffix() : UiText.Empty));
				// Once answered, the options stay visible with the selection marked but can no
				// longer be clicked.
				builder.AddAttribute(175, UiText.Disabled(), !pending);
				builder.AddAttribute(176, UiText.Title(), (string?)option[UiText.DescriptionKey()]);
				// group and value are this iteration's locals, so each button sends its own
				// question and label.
				builder.AddAttribute(177, UiText.OnClick(), EventCallback.Factory.Create<MouseEventArgs>(this, () => Answer((string?)item[UiText.IdKey()], group, value)));
				builder.AddContent(178, value);
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	private static void RenderTurnItem(RenderTreeBuilder builder, JsonObject item, int seq)
	{
		builder.OpenElement(179, UiText.Div());
		// The ok flag is checked before the error flag, and a turn with neither is in progress.
		builder.AddAttribute(180, UiText.ClassAttribute(), UiText.TurnClassPrefix() + (((bool?)item[UiText.Ok()]).GetValueOrDefault() ? UiText.Ok()
										 : ((bool?)item[UiText.Error()]).GetValueOrDefault() ? UiText.Error() : UiText.InProgress()));
		builder.SetKey(seq);
		// A hidden turn renders only the placeholder markup inside its keyed wrapper and skips all
		// details.
		if (item[UiText.HiddenKey()] != null)
		{
			builder.AddMarkupContent(181, UiText.HiddenTurnMarkup());
		}
		else
		{
			builder.OpenElement(182, UiText.Div());
			builder.AddAttribute(183, UiText.ClassAttribute(), UiText.TurnHeadClass());
			builder.OpenElement(184, UiText.Span());
			builder.AddAttribute(185, UiText.ClassAttribute(), UiText.Label());
			builder.AddContent(186, UiText.TurnPrefix());
			builder.AddContent(187, ToInt(item[UiText.Turn()]));
			builder.AddMarkupContent(188, UiText.TurnSeparatorMarkup());
			builder.AddContent(189, ToInt(item[UiText.RoundsKey()]));
			builder.AddContent(190, UiText.RoundsSuffix());
			builder.CloseElement();
			builder.AddMarkupContent(191, UiText.TurnGapMarkup());
			builder.OpenElement(192, UiText.Strong());
			// An explicit summary wins. Otherwise the error flag is checked before ok, which is
			// the reverse of the class order above, so a turn with both flags true gets the ok
			// class but the error text.
			builder.AddContent(193, (string?)item[UiText.SummaryKey()]
									?? (((bool?)item[UiText.Error()]).GetValueOrDefault() ? UiText.ErrorText()
										: ((bool?)item[UiText.Ok()]).GetValueOrDefault() ? UiText.DoneText() : UiText.WorkingText()));
			builder.CloseElement();
			builder.CloseElement();

			// The highlights list is omitted when the array is missing or empty.
			if (item[UiText.HighlightsKey()] is JsonArray highlights && highlights.Count > 0)
			{
				builder.OpenElement(194, UiText.List());
				foreach (var highlight in highlights)
				{
					builder.OpenElement(195, UiText.ListItem());
					builder.AddContent(196, (string?)highlight);
					builder.CloseElement();
				}
				builder.CloseElement();
			}

			builder.OpenElement(197, UiText.Div());
			builder.AddAttribute(198, UiText.ClassAttribute(), UiText.TurnTotalsClass());
			builder.OpenElement(199, UiText.Span());
			builder.AddAttribute(200, UiText.ClassAttribute(), UiText.FileCountClass());
			builder.AddContent(201, ToInt(item[UiText.FileCount()]));
			builder.AddContent(202, UiText.FilesText());
			builder.CloseElement();
			builder.OpenElement(203, UiText.Span());
			builder.AddAttribute(204, UiText.ClassAttribute(), UiText.AddedClass());
			builder.AddContent(205, UiText.PlusSign());
			builder.AddContent(206, ToInt(item[UiText.Added()]));
			builder.CloseElement();
			builder.OpenElement(207, UiText.Span());
			builder.AddAttribute(208, UiText.ClassAttribute(), UiText.RemovedClass());
			builder.AddMarkupContent(209, UiText.MinusMarkup());
			builder.AddContent(210, ToInt(item[UiText.Removed()]));
			builder.CloseElement();
			// Each check reuses the added and removed classes for pass and fail, and a check
			// without an ok flag counts as failed.
			var checks = item[UiText.ChecksKey()] as JsonArray ?? new JsonArray();
			foreach (var check in checks.OfType<JsonObject>())
			{
				var passed = ((bool?)check[UiText.Ok()]).GetValueOrDefault();
				builder.OpenElement(211, UiText.Span());
				builder.AddAttribute(212, UiText.ClassAttribute(), UiText.CheckClassPrefix() + (passed ? UiText.Added() : UiText.Removed()));
				builder.AddAttribute(213, UiText.Title(), (string?)check[UiText.MessageKey()]);
				builder.AddContent(214, passed ? UiText.OkSymbol() : UiText.FailSymbol());
				builder.AddContent(215, UiText.Space());
				builder.AddContent(216, (string?)check[UiText.Title()]);
				builder.CloseElement();
			}
			builder.CloseElement();

			// The per-file list renders only for a non-empty files array. Entries that are not
			// objects are skipped.
			if (item[UiText.FilesKey()] is JsonArray files && files.Count > 0)
			{
				builder.OpenElement(217, UiText.Div());
				builder.AddAttribute(218, UiText.ClassAttribute(), UiText.FileListClass());
				foreach (var file in files.OfType<JsonObject>())
				{
					var kind = (string?)file[UiText.KindKey()];
					builder.OpenElement(219, UiText.Span());
					builder.OpenElement(220, UiText.Badge());
					builder.AddAttribute(221, UiText.ClassAttribute(), kind);
					// The badge shows only the first letter of the kind, upper-cased, and the full
					// kind string is the badge's class. A null kind gives no class and no letter.
					builder.AddContent(222, kind?.Substring(0, 1).ToUpperInvariant());
					builder.CloseElement();
					builder.AddContent(223, (string?)file[UiText.PathKey()]);
					builder.AddContent(224, UiText.Space());
					builder.OpenElement(225, UiText.Strong());
					builder.AddAttribute(226, UiText.ClassAttribute(), UiText.Added());
					builder.AddContent(227, UiText.PlusSign());
					builder.AddContent(228, ToInt(file[UiText.Added()]));
					builder.CloseElement();
					builder.AddContent(229, UiText.Space());
					builder.OpenElement(230, UiText.Strong());
					builder.AddAttribute(231, UiText.ClassAttribute(), UiText.Removed());
					builder.AddMarkupContent(232, UiText.MinusMarkup());
					builder.AddContent(233, ToInt(file[UiText.Removed()]));
					builder.CloseElement();
					builder.CloseElement();
				}
				builder.CloseElement();
			}

			// The report block is omitted when the report is null or empty.
			var report = (string?)item[UiText.ReportKey()];
			if (report != null && report.Length > 0)
			{
				builder.OpenElement(234, UiText.Div());
				builder.AddAttribute(235, UiText.ClassAttribute(), UiText.ReportClass());
				builder.AddContent(236, report);
				builder.CloseElement();
			}
		}
		builder.CloseElement();
	}

	private static void RenderNoteItem(RenderTreeBuilder builder, JsonObject item, int seq)
	{
		builder.OpenElement(237, UiText.Div());
		// The note's class is the prefix plus its level string, or the prefix alone when there is
		// no level.
		builder.AddAttribute(238, UiText.ClassAttribute(), UiText.NoteClassPrefix() + (string?)item[UiText.LevelKey()]);
		builder.SetKey(seq);
		builder.AddContent(239, (string?)item[UiText.Text()]);
		builder.CloseElement();
	}
}
