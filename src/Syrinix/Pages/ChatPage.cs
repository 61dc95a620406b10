/*
 * Renders the chat screen of a Blazor component by writing its render tree directly. The tree
 * holds a sidebar of date-grouped conversations with per-row actions, a header with engine status
 * and live speed, and either the active conversation's messages or an empty-state panel. Below
 * those come a not-ready panel, a panel chosen by lastError, the composer with attachments and
 * mode toggles, and three overlays. Everything shown is read from component fields
 * (activeConversation, Busy, lastError, the draft and toggle flags) and from the Store, Engine,
 * Cfg, Knowledge and ImageStore services, and every string comes from UiText. Each handler is
 * created through EventCallback.Factory with this as the receiver, so after one runs the component
 * re-renders and this method runs again with the changed fields.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syrinix.Components;
using Syrinix.Services;
using Syrinix.Services.Knowledge;
using Syrinix.Services.Web;
using UiText = Assets.UiText;

namespace Syrinix.Pages;

public partial class ChatPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Frames are written in document order. The first argument of each builder call is a fixed
    /// sequence number that Blazor's diff uses to match frames between renders, so the numbers must
    /// stay constant literals, even inside loops, where repeated numbers are matched by order or by
    /// SetKey. Every OpenElement or OpenComponent needs its matching Close call. An unbalanced pair
    /// nests all later content under the wrong parent, and the renderer rejects a tree left with
    /// open frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, UiText.bR());
        // The root's UiText.br() value has three parts: a base string, one of two suffixes chosen
        // by isAutoScroll, and a string followed by Cfg.Value.ChatWidth. The width setting is
        // appended as-is, with no formatting or checking at this point.
        __builder.AddAttribute(1, UiText.br(), UiText.IU() + (isAutoScroll ? UiText.IV() : UiText.Iu()) + UiText.Iv() + Cfg.Value.ChatWidth);
        __builder.OpenElement(2, UiText.IW());
        __builder.AddAttribute(3, UiText.br(), UiText.Iw());
        __builder.OpenElement(4, UiText.bR());
        __builder.AddAttribute(5, UiText.br(), UiText.IX());
        __builder.AddMarkupContent(6, UiText.Ix());
        __builder.OpenElement(7, UiText.bt());
        __builder.AddAttribute(8, UiText.br(), UiText.dD());
        __builder.AddAttribute(9, UiText.bv(), UiText.IY());
        // The sidebar header button runs ToggleSidebar on UiText.bV(). Because the callback's
        // receiver is this, the page renders again after the handler returns.
        __builder.AddAttribute<MouseEventArgs>(10, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSidebar));
        __builder.OpenComponent<Icon>(11);
        __builder.AddComponentParameter(12, UiText.bY(), (object)UiText.Iy());
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, UiText.Ce());
        __builder.OpenElement(14, UiText.bt());
        __builder.AddAttribute(15, UiText.br(), UiText.IZ());
        // ResetChat handles this button. The icon size 17 is passed as a boxed object parameter,
        // and the two markup strings after it are static.
        __builder.AddAttribute<MouseEventArgs>(16, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ResetChat));
        __builder.OpenComponent<Icon>(17);
        __builder.AddComponentParameter(18, UiText.bY(), (object)UiText.EB());
        __builder.AddComponentParameter(19, UiText.bZ(), (object)17);
        __builder.CloseComponent();
        __builder.AddMarkupContent(20, UiText.Iz());
        __builder.AddMarkupContent(21, UiText.iA());
        __builder.CloseElement();
        __builder.AddMarkupContent(22, UiText.Ce());
        __builder.OpenElement(23, UiText.bR());
        __builder.AddAttribute(24, UiText.br(), UiText.aZ());
        __builder.OpenComponent<Icon>(25);
        __builder.AddComponentParameter(26, UiText.bY(), (object)UiText.aZ());
        __builder.AddComponentParameter(27, UiText.bZ(), (object)15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(28, UiText.Cd());
        __builder.OpenElement(29, UiText.cV());
        __builder.AddAttribute(30, UiText.du(), UiText.ia());
        // The input shows modelName through BindConverter and writes back through SetModelName on
        // UiText.dl(). SetUpdatesAttributeName marks UiText.dL() as the attribute this binding
        // updates, so the renderer records the new value when the event fires and the next diff
        // does not reset it.
        __builder.AddAttribute(31, UiText.dL(), BindConverter.FormatValue(modelName));
        __builder.AddAttribute<ChangeEventArgs>(32, UiText.dl(), EventCallback.Factory.CreateBinder(this, new Action<string>(SetModelName), modelName));
        __builder.SetUpdatesAttributeName(UiText.dL());
        // SetScrollTarget receives the reference of this same input. The reference is only
        // assigned after the render has been applied to the page, so it cannot be used while
        // BuildRenderTree is still running.
        __builder.AddElementReferenceCapture(33, SetScrollTarget);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(34, UiText.Ce());
        __builder.OpenElement(35, UiText.bs());
        __builder.AddAttribute(36, UiText.br(), UiText.iB());
        // Conversations appear in the order GroupConversationsByDate returns them: one header with
        // the group's Key, then one row per conversation in that group. Headers and rows are
        // siblings under the same parent, so the keys set on rows must be unique across all
        // groups, not just within one.
        foreach (var group in GroupConversationsByDate())
        {
            __builder.OpenElement(37, UiText.bR());
            __builder.AddAttribute(38, UiText.br(), UiText.ib());
            __builder.AddContent(39, group.Key);
            __builder.CloseElement();
            foreach (var conversation in group)
            {
                // Each row gets its own ConversationActions object. The select, pin, rename, export
                // and delete handlers bound below then act on that row's conversation, not on
                // whatever the loop last saw.
                var actions = new ConversationActions { Page = this, Conversation = conversation };
                __builder.OpenElement(40, UiText.bR());
                // The active row is found by reference identity, not by Id. A different object
                // carrying the same Id as activeConversation is not marked with UiText.bu(), and
                // every unmatched row gets UiText.Bp() appended instead.
                __builder.AddAttribute(41, UiText.br(), UiText.iC() + (ReferenceEquals(actions.Conversation, activeConversation) ? UiText.bu() : UiText.Bp()));
                // Clicking the row runs actions.Select for that row's conversation. The title
                // attribute carries the conversation's full Title for display on hover.
                __builder.AddAttribute<MouseEventArgs>(42, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, actions.Select));
                __builder.AddAttribute(43, UiText.bv(), actions.Conversation.Title);
                // Rows are keyed by conversation Id. When conversations are added, removed or
                // regrouped, Blazor moves the existing row frames instead of reusing them by
                // position. Two rendered conversations sharing an Id make the renderer throw for a
                // duplicate key.
                __builder.SetKey(actions.Conversation.Id);
                // The row being renamed is matched by reference against renamingConversation and
                // shows a single input in place of the title and action buttons. Only one row can
                // be in this state, because one field holds the renaming target.
                if (ReferenceEquals(renamingConversation, actions.Conversation))
                {
                    __builder.OpenElement(44, UiText.cV());
                    // Key presses in the rename input go to OnTitleKeyDown, and the UiText.ic()
                    // focus event goes to CommitTitle. Either handler can therefore end the edit.
                    __builder.AddAttribute<KeyboardEventArgs>(45, UiText.eO(), EventCallback.Factory.Create<KeyboardEventArgs>(this, OnTitleKeyDown));
                    __builder.AddAttribute<FocusEventArgs>(46, UiText.ic(), EventCallback.Factory.Create<FocusEventArgs>(this, CommitTitle));
                    // Propagation of UiText.bV() stops at the input, so clicking into it while
                    // renaming does not also run the row's actions.Select.
                    WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 47, UiText.bV(), true);
                    // The rename input is bound to searchQuery through SetSearchQuery on
                    // UiText.cX(). This binding does not write the conversation's Title itself.
                    __builder.AddAttribute(48, UiText.dL(), BindConverter.FormatValue(searchQuery));
                    __builder.AddAttribute<ChangeEventArgs>(49, UiText.cX(), EventCallback.Factory.CreateBinder(this, new Action<string>(SetSearchQuery), searchQuery));
                    __builder.SetUpdatesAttributeName(UiText.dL());
                    // SetTooltipElement receives this input's reference. The element exists only
                    // while a row is in rename mode, so the captured reference belongs to
                    // whichever row was last renamed.
                    __builder.AddElementReferenceCapture(50, SetTooltipElement);
                    __builder.CloseElement();
                }
                else
                {
                    // Pinned rows get an extra icon before the title, and unpinned rows render
                    // nothing in its place. The pin button further on uses the same icon name at a
                    // different size.
                    if (actions.Conversation.Pinned)
                    {
                        __builder.OpenComponent<Icon>(51);
                        __builder.AddComponentParameter(52, UiText.bY(), (object)UiText.iD());
                        __builder.AddComponentParameter(53, UiText.bZ(), (object)13);
                        __builder.AddComponentParameter(54, UiText.ev(), (object)UiText.iD());
                        __builder.CloseComponent();
                    }
                    __builder.OpenElement(55, UiText.bw());
                    __builder.AddAttribute(56, UiText.br(), UiText.bv());
                    __builder.AddContent(57, actions.Conversation.Title);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(58, UiText.cY());
                    __builder.OpenElement(59, UiText.bw());
                    __builder.AddAttribute(60, UiText.br(), UiText.id());
                    // The action group stops propagation of UiText.bV(). Pressing pin, rename,
                    // export or delete therefore does not also select the conversation.
                    WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 61, UiText.bV(), true);
                    __builder.OpenElement(62, UiText.bt());
                    // The title attribute switches with Pinned. The button's handler is
                    // actions.TogglePinned in both states.
                    __builder.AddAttribute(63, UiText.bv(), actions.Conversation.Pinned ? UiText.ie() : UiText.iE());
                    __builder.AddAttribute<MouseEventArgs>(64, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, actions.TogglePinned));
                    __builder.OpenComponent<Icon>(65);
                    __builder.AddComponentParameter(66, UiText.bY(), (object)UiText.iD());
                    __builder.AddComponentParameter(67, UiText.bZ(), (object)14);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(68, UiText.dz());
                    __builder.OpenElement(69, UiText.bt());
                    __builder.AddAttribute(70, UiText.bv(), UiText.iF());
                    __builder.AddAttribute<MouseEventArgs>(71, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, actions.RenameAsync));
                    __builder.OpenComponent<Icon>(72);
                    __builder.AddComponentParameter(73, UiText.bY(), (object)UiText.@if());
                    __builder.AddComponentParameter(74, UiText.bZ(), (object)14);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(75, UiText.dz());
                    __builder.OpenElement(76, UiText.bt());
                    __builder.AddAttribute(77, UiText.bv(), UiText.iG());
                    __builder.AddAttribute<MouseEventArgs>(78, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, actions.ExportAsync));
                    __builder.OpenComponent<Icon>(79);
                    __builder.AddComponentParameter(80, UiText.bY(), (object)UiText.HK());
                    __builder.AddComponentParameter(81, UiText.bZ(), (object)14);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(82, UiText.dz());
                    __builder.OpenElement(83, UiText.bt());
                    __builder.AddAttribute(84, UiText.br(), UiText.ig());
                    __builder.AddAttribute(85, UiText.bv(), UiText.dd());
                    // Delete is bound as a plain method of the row's actions object. Its button
                    // alone among the four adds a UiText.ig() value for UiText.br().
                    __builder.AddAttribute<MouseEventArgs>(86, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, actions.Delete));
                    __builder.OpenComponent<Icon>(87);
                    __builder.AddComponentParameter(88, UiText.bY(), (object)UiText.dE());
                    __builder.AddComponentParameter(89, UiText.bZ(), (object)14);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }
        // The placeholder checks Store.Conversations directly. It appears only when the store
        // holds no conversations at all, independent of what the grouping above returned.
        if (!Store.Conversations.Any())
        {
            __builder.AddMarkupContent(90, UiText.iH());
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(91, UiText.cA());
        __builder.OpenElement(92, UiText.ih());
        __builder.AddAttribute(93, UiText.br(), UiText.Cf());
        __builder.OpenElement(94, UiText.iI());
        __builder.AddAttribute(95, UiText.br(), UiText.ii());
        // While isAutoScroll is false, the header gets its own ToggleSidebar button. It is a
        // second entry point to the same handler as the sidebar button.
        if (!isAutoScroll)
        {
            __builder.OpenElement(96, UiText.bt());
            __builder.AddAttribute(97, UiText.br(), UiText.dD());
            __builder.AddAttribute(98, UiText.bv(), UiText.iJ());
            __builder.AddAttribute<MouseEventArgs>(99, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSidebar));
            __builder.OpenComponent<Icon>(100);
            __builder.AddComponentParameter(101, UiText.bY(), (object)UiText.Iy());
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.OpenElement(102, UiText.bR());
        __builder.AddAttribute(103, UiText.br(), UiText.ij());
        // The header text is the active title only when a conversation with at least one message
        // is active. With activeConversation null, the ?. makes the count null, null > 0 is false,
        // and UiText.iK() is shown. A conversation with zero messages shows UiText.iK() as well.
        __builder.AddContent(104, activeConversation?.Messages.Count > 0 ? activeConversation.Title : UiText.iK());
        __builder.CloseElement();
        __builder.AddMarkupContent(105, UiText.ik());
        __builder.OpenElement(106, UiText.bt());
        __builder.AddAttribute(107, UiText.br(), UiText.iL());
        // The tooltip is Engine.Model.Name plus a suffix, and a click runs OpenModelsPage.
        // Engine.Model is dereferenced here and in several places below with no null check, so it
        // must be set whenever the page renders.
        __builder.AddAttribute(108, UiText.bv(), Engine.Model.Name + UiText.il());
        __builder.AddAttribute<MouseEventArgs>(109, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenModelsPage));
        __builder.OpenElement(110, UiText.bw());
        // GetEngineStatusText() is appended directly after UiText.CA() in the UiText.br() value,
        // so its result becomes part of that attribute text. The not-ready panel below builds the
        // same pair.
        __builder.AddAttribute(111, UiText.br(), UiText.CA() + GetEngineStatusText());
        __builder.CloseElement();
        __builder.AddMarkupContent(112, UiText.bz());
        __builder.OpenElement(113, UiText.bw());
        __builder.AddContent(114, Engine.Model.Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(115, UiText.bz());
        __builder.OpenElement(116, UiText.bw());
        __builder.AddAttribute(117, UiText.br(), UiText.da());
        __builder.AddAttribute(118, UiText.bX(), UiText.iM());
        // GetContextLabel supplies the third segment of the status pill, after the status marker
        // and the model name.
        __builder.AddContent(119, GetContextLabel());
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(120, UiText.Cd());
        __builder.OpenElement(121, UiText.bR());
        // Busy appends UiText.iN() to this element, and idle appends UiText.Bp(). Every on/off
        // suffix in this method follows this same pattern.
        __builder.AddAttribute(122, UiText.br(), UiText.im() + (Busy ? UiText.iN() : UiText.Bp()));
        __builder.AddAttribute(123, UiText.bv(), UiText.@in());
        __builder.OpenComponent<Logo>(124);
        __builder.AddComponentParameter(125, UiText.bZ(), (object)18);
        __builder.CloseComponent();
        __builder.AddMarkupContent(126, UiText.bz());
        __builder.OpenElement(127, UiText.bw());
        __builder.AddAttribute(128, UiText.br(), UiText.iO());
        // The live rate is shown only when GetLiveTokensPerSecond returns more than zero, and zero
        // or a negative result shows UiText.io(). The method is called once for the test and once
        // more to format with UiText.bE(), so both calls should agree within one render.
        __builder.AddContent(129, GetLiveTokensPerSecond() > 0d ? GetLiveTokensPerSecond().ToString(UiText.bE()) : UiText.io());
        __builder.CloseElement();
        __builder.AddMarkupContent(130, UiText.bz());
        __builder.AddMarkupContent(131, UiText.iP());
        __builder.CloseElement();
        __builder.AddMarkupContent(132, UiText.Cd());
        __builder.OpenElement(133, UiText.bt());
        // systemPrompt is null when no conversation is active. ?.Length > 0 is then false, as it
        // is for an empty prompt, and only a prompt of at least one character adds UiText.dy() to
        // the button.
        var systemPrompt = activeConversation?.SystemPrompt;
        __builder.AddAttribute(134, UiText.br(), UiText.ip() + (systemPrompt?.Length > 0 ? UiText.dy() : UiText.Bp()));
        __builder.AddAttribute(135, UiText.bv(), UiText.iQ());
        __builder.AddAttribute<MouseEventArgs>(136, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenSystemPromptEditor));
        __builder.OpenComponent<Icon>(137);
        __builder.AddComponentParameter(138, UiText.bY(), (object)UiText.iq());
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(139, UiText.cP());
        __builder.OpenElement(140, UiText.bR());
        __builder.AddAttribute(141, UiText.br(), UiText.iR());
        // SetFocusTarget receives the reference of the outer element around the message area.
        __builder.AddElementReferenceCapture(142, SetFocusTarget);
        __builder.OpenElement(143, UiText.bR());
        __builder.AddAttribute(144, UiText.br(), UiText.ir());
        // The empty state renders when there is no active conversation or it has no messages. The
        // else branch depends on this test to use activeConversation without a null check.
        if (activeConversation == null || activeConversation.Messages.Count == 0)
        {
            __builder.OpenElement(145, UiText.bR());
            __builder.AddAttribute(146, UiText.br(), UiText.iS());
            __builder.OpenComponent<Logo>(147);
            __builder.AddComponentParameter(148, UiText.@is(), (object)UiText.iT());
            __builder.AddComponentParameter(149, UiText.bZ(), (object)92);
            __builder.AddComponentParameter(150, UiText.ev(), (object)UiText.it());
            __builder.CloseComponent();
            __builder.AddMarkupContent(151, UiText.Dd());
            __builder.AddMarkupContent(152, UiText.iU());
            __builder.OpenElement(153, UiText.dF());
            __builder.AddContent(154, Engine.Model.Name);
            __builder.AddContent(155, UiText.iu());
            __builder.CloseElement();
            __builder.AddMarkupContent(156, UiText.Dd());
            __builder.OpenElement(157, UiText.bR());
            __builder.AddAttribute(158, UiText.br(), UiText.iV());
            __builder.OpenElement(159, UiText.bt());
            __builder.AddAttribute(160, UiText.br(), UiText.iv());
            __builder.AddAttribute(161, UiText.bX(), UiText.iW());
            __builder.AddAttribute(162, UiText.bv(), UiText.iw());
            // The model chip shows Engine.Model.Badge and PeakSpeed formatted with UiText.bE(),
            // and a click runs ReturnToModelsPage.
            __builder.AddAttribute<MouseEventArgs>(163, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ReturnToModelsPage));
            __builder.OpenComponent<Icon>(164);
            __builder.AddComponentParameter(165, UiText.bY(), (object)UiText.Ch());
            __builder.AddComponentParameter(166, UiText.bZ(), (object)13);
            __builder.CloseComponent();
            __builder.AddContent(167, Engine.Model.Badge);
            __builder.AddMarkupContent(168, UiText.iX());
            __builder.AddContent(169, Engine.Model.PeakSpeed.ToString(UiText.bE()));
            __builder.AddContent(170, UiText.GM());
            __builder.CloseElement();
            // Exactly one of these two chips renders, chosen by webSearchEnabled. Both use the
            // UiText.ix() value and differ only in icon and text.
            if (webSearchEnabled)
            {
                __builder.OpenElement(171, UiText.bw());
                __builder.AddAttribute(172, UiText.br(), UiText.ix());
                __builder.OpenComponent<Icon>(173);
                __builder.AddComponentParameter(174, UiText.bY(), (object)UiText.iY());
                __builder.AddComponentParameter(175, UiText.bZ(), (object)13);
                __builder.CloseComponent();
                __builder.AddContent(176, UiText.iy());
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(177, UiText.bw());
                __builder.AddAttribute(178, UiText.br(), UiText.ix());
                __builder.OpenComponent<Icon>(179);
                __builder.AddComponentParameter(180, UiText.bY(), (object)UiText.iZ());
                __builder.AddComponentParameter(181, UiText.bZ(), (object)13);
                __builder.CloseComponent();
                __builder.AddContent(182, UiText.iz());
                __builder.CloseElement();
            }
            __builder.OpenElement(183, UiText.bw());
            __builder.AddAttribute(184, UiText.br(), UiText.ix());
            __builder.OpenComponent<Icon>(185);
            __builder.AddComponentParameter(186, UiText.bY(), (object)UiText.JA());
            __builder.AddComponentParameter(187, UiText.bZ(), (object)13);
            __builder.CloseComponent();
            // The context chip prefers Engine.MaxContext and falls back to
            // Cfg.ContextFor(Engine.Model) when MaxContext is zero or below, then divides by 1024.
            // A MaxContext of 8192 shows 8, and a MaxContext of 0 uses the configured value for
            // the model.
            __builder.AddContent(188, (Engine.MaxContext > 0 ? Engine.MaxContext : Cfg.ContextFor(Engine.Model)) / 1024);
            __builder.AddContent(189, UiText.Ja());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(190, UiText.Dd());
            __builder.OpenElement(191, UiText.bR());
            __builder.AddAttribute(192, UiText.br(), UiText.JB());
            // Each themeOptions entry becomes a button. A fresh PendingTitleUpdate per entry holds
            // that entry's title, so update.SaveTitleAsync runs with the title of the button
            // pressed rather than the last entry's. The icon and label come straight from the
            // tuple.
            foreach (var (icon, label, title) in themeOptions)
            {
                var update = new PendingTitleUpdate { Page = this, Title = title };
                __builder.OpenElement(193, UiText.bt());
                __builder.AddAttribute(194, UiText.br(), UiText.Jb());
                __builder.AddAttribute<MouseEventArgs>(195, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, update.SaveTitleAsync));
                __builder.OpenComponent<Icon>(196);
                __builder.AddComponentParameter(197, UiText.bY(), (object)icon);
                __builder.AddComponentParameter(198, UiText.bZ(), (object)18);
                __builder.CloseComponent();
                __builder.AddMarkupContent(199, UiText.Gj());
                __builder.OpenElement(200, UiText.bw());
                __builder.AddAttribute(201, UiText.br(), UiText.JC());
                __builder.AddContent(202, label);
                __builder.CloseElement();
                __builder.AddMarkupContent(203, UiText.Gj());
                __builder.OpenElement(204, UiText.bw());
                __builder.AddAttribute(205, UiText.br(), UiText.Jc());
                __builder.AddContent(206, update.Title);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(207, UiText.Dd());
            __builder.OpenElement(208, UiText.bt());
            __builder.AddAttribute(209, UiText.br(), UiText.JD());
            // The support button calls Ui.OpenSupport. The footer of the composer wires a second
            // button to the same method.
            __builder.AddAttribute<MouseEventArgs>(210, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Ui.OpenSupport));
            __builder.OpenComponent<Icon>(211);
            __builder.AddComponentParameter(212, UiText.bY(), (object)UiText.Cu());
            __builder.AddComponentParameter(213, UiText.bZ(), (object)16);
            __builder.CloseComponent();
            __builder.AddMarkupContent(214, UiText.cY());
            __builder.AddMarkupContent(215, UiText.Jd());
            __builder.OpenComponent<Icon>(216);
            __builder.AddComponentParameter(217, UiText.bY(), (object)UiText.hk());
            __builder.AddComponentParameter(218, UiText.bZ(), (object)14);
            __builder.AddComponentParameter(219, UiText.ev(), (object)UiText.JE());
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            var messages = activeConversation.Messages;
            for (int i = 0; i < messages.Count; i++)
            {
                // A ChatIndexBinder is made for each message because a lambda over the for-loop
                // variable i would share one variable across all iterations and see its final
                // value. The binder fixes Index at this message's position for binder.Invoke.
                var binder = new ChatIndexBinder { Page = this, Index = i };
                var message = messages[i];
                __builder.OpenComponent<MessageView>(220);
                __builder.AddComponentParameter(221, UiText.Je(), (object)message);
                __builder.AddComponentParameter(222, UiText.JF(), (object)Cfg.Value.ShowStats);
                // Only the last message gets true for UiText.Jf(), and only while not Busy. With 3
                // messages, index 2 gets true and indexes 0 and 1 get false, and during generation
                // all three get false.
                __builder.AddComponentParameter(223, UiText.Jf(), (object)(!Busy && binder.Index == messages.Count - 1));
                // UiText.JG() is true only when the page is not Busy and Engine.IsReady, so every
                // message receives the same value for it.
                __builder.AddComponentParameter(224, UiText.JG(), (object)(!Busy && Engine.IsReady));
                // RegenerateAsync, OpenLicense, InvokeCurrentAction and CancelResponse are shared
                // by all messages and receive no index. Only the UiText.JH() callback is per
                // message, through binder.Invoke, which passes a string.
                __builder.AddComponentParameter(225, UiText.Jg(), (object)EventCallback.Factory.Create(this, RegenerateAsync));
                __builder.AddComponentParameter(226, UiText.JH(), (object)EventCallback.Factory.Create<string>(this, binder.Invoke));
                __builder.AddComponentParameter(227, UiText.Jh(), (object)EventCallback.Factory.Create(this, OpenLicense));
                __builder.AddComponentParameter(228, UiText.JI(), (object)EventCallback.Factory.Create(this, InvokeCurrentAction));
                __builder.AddComponentParameter(229, UiText.Ji(), (object)EventCallback.Factory.Create(this, CancelResponse));
                // MessageView components are keyed by the message object. Inserting or removing
                // messages keeps each component instance attached to its message rather than its
                // position. The same object appearing twice in the list makes the renderer throw
                // for a duplicate key.
                __builder.SetKey(message);
                __builder.CloseComponent();
            }
            // The follow-up strip needs Cfg.Value.FollowUps on, no generation running and at least
            // one message. The last message must also be non-null, have the UiText.JJ() role and
            // no Error, and either have follow-ups pending or a non-empty list. A null FollowUps
            // with FollowUpsPending false makes FollowUps?.Count > 0 false and hides the strip.
            if (Cfg.Value.FollowUps && !Busy && messages.Count > 0)
            {
                var last = messages[messages.Count - 1];
                if (last != null && last.Role == UiText.JJ() && last.Error == null
                    && (last.FollowUpsPending || last.FollowUps?.Count > 0))
                {
                    __builder.OpenElement(230, UiText.bR());
                    // A pending strip adds UiText.JK() to its class, and its heading below
                    // switches between UiText.JN() and UiText.Jm() on the same flag.
                    __builder.AddAttribute(231, UiText.br(), UiText.Jj() + (last.FollowUpsPending ? UiText.JK() : UiText.Bp()));
                    __builder.OpenElement(232, UiText.bR());
                    __builder.AddAttribute(233, UiText.br(), UiText.Jk());
                    __builder.OpenElement(234, UiText.bw());
                    __builder.AddAttribute(235, UiText.br(), UiText.JL());
                    __builder.OpenComponent<Icon>(236);
                    __builder.AddComponentParameter(237, UiText.bY(), (object)UiText.cS());
                    __builder.AddComponentParameter(238, UiText.bZ(), (object)13);
                    __builder.AddComponentParameter(239, UiText.Jl(), (object)2.2);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(240, UiText.dz());
                    __builder.OpenElement(241, UiText.bw());
                    __builder.AddAttribute(242, UiText.br(), UiText.JM());
                    __builder.AddContent(243, last.FollowUpsPending ? UiText.JN() : UiText.Jm());
                    __builder.CloseElement();
                    __builder.AddMarkupContent(244, UiText.Jn());
                    __builder.OpenElement(245, UiText.bt());
                    __builder.AddAttribute(246, UiText.br(), UiText.JO());
                    __builder.AddAttribute(247, UiText.bv(), UiText.Jo());
                    // The strip's close button runs DisableFollowUps. The follow-up list itself is
                    // not changed here.
                    __builder.AddAttribute<MouseEventArgs>(248, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, DisableFollowUps));
                    __builder.OpenComponent<Icon>(249);
                    __builder.AddComponentParameter(250, UiText.bY(), (object)UiText.em());
                    __builder.AddComponentParameter(251, UiText.bZ(), (object)13);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // While FollowUpsPending is true, three placeholder rows are drawn instead of
                    // the list, numbered 1 to 3 through slot + 1.
                    if (last.FollowUpsPending)
                    {
                        for (int slot = 0; slot < 3; slot++)
                        {
                            __builder.OpenElement(252, UiText.bR());
                            __builder.AddAttribute(253, UiText.br(), UiText.JP());
                            __builder.AddAttribute(254, UiText.bX(), UiText.Jp() + slot.ToString());
                            __builder.OpenElement(255, UiText.bw());
                            __builder.AddAttribute(256, UiText.br(), UiText.JQ());
                            __builder.AddContent(257, UiText.Cc());
                            __builder.AddContent(258, slot + 1);
                            __builder.CloseElement();
                            __builder.OpenElement(259, UiText.bw());
                            __builder.AddAttribute(260, UiText.br(), UiText.Jq());
                            // The placeholder width steps down by 12 per slot: 62 for slot 0, 50
                            // for slot 1 and 38 for slot 2, each placed between UiText.fA() and
                            // UiText.CD().
                            __builder.AddAttribute(261, UiText.bX(), UiText.fA() + (62 - slot * 12).ToString() + UiText.CD());
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                    else
                    {
                        // index++ is post-increment, so number takes 0, 1, 2 and so on in list
                        // order. It feeds UiText.Jp() for the style, and number + 1 is the label,
                        // so the first suggestion reads 1.
                        int index = 0;
                        foreach (string followUp in last.FollowUps)
                        {
                            // Each suggestion gets its own FollowUpItem holding its text, so
                            // item.SaveAsync runs with the text of the button clicked. The tooltip
                            // prefixes the same text with UiText.Jr().
                            var item = new FollowUpItem { Page = this, Title = followUp };
                            int number = index++;
                            __builder.OpenElement(262, UiText.bt());
                            __builder.AddAttribute(263, UiText.br(), UiText.JR());
                            __builder.AddAttribute(264, UiText.bX(), UiText.Jp() + number.ToString());
                            __builder.AddAttribute(265, UiText.bv(), UiText.Jr() + item.Title);
                            __builder.AddAttribute<MouseEventArgs>(266, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, item.SaveAsync));
                            // UiText.eP() is set from !Engine.IsReady, so the attribute is true on
                            // every suggestion button while the engine is not ready.
                            __builder.AddAttribute(267, UiText.eP(), !Engine.IsReady);
                            __builder.OpenElement(268, UiText.bw());
                            __builder.AddAttribute(269, UiText.br(), UiText.JQ());
                            __builder.AddContent(270, UiText.Cc());
                            __builder.AddContent(271, number + 1);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(272, UiText.ET());
                            __builder.OpenElement(273, UiText.bw());
                            __builder.AddAttribute(274, UiText.br(), UiText.JS());
                            __builder.AddContent(275, item.Title);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(276, UiText.ET());
                            __builder.OpenElement(277, UiText.bw());
                            __builder.AddAttribute(278, UiText.br(), UiText.Js());
                            __builder.OpenComponent<Icon>(279);
                            __builder.AddComponentParameter(280, UiText.bY(), (object)UiText.JT());
                            __builder.AddComponentParameter(281, UiText.bZ(), (object)14);
                            __builder.AddComponentParameter(282, UiText.Jl(), (object)2.4);
                            __builder.CloseComponent();
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();
                }
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(283, UiText.cP());
        __builder.OpenElement(284, UiText.bR());
        __builder.AddAttribute(285, UiText.br(), UiText.Jt());
        __builder.AddElementReferenceCapture(286, SetTitleEditor);
        // The not-ready panel is added above the composer whenever Engine.IsReady is false. Its
        // branches are tested in order: IsBusyLoading first, so a loading engine shows progress
        // whatever its State, then Idle, then Error, and every other state falls to the last
        // branch.
        if (!Engine.IsReady)
        {
            __builder.OpenElement(287, UiText.bR());
            __builder.AddAttribute(288, UiText.br(), UiText.JU());
            __builder.OpenElement(289, UiText.bw());
            __builder.AddAttribute(290, UiText.br(), UiText.CA() + GetEngineStatusText());
            __builder.CloseElement();
            if (Engine.IsBusyLoading)
            {
                __builder.OpenElement(291, UiText.bw());
                __builder.AddContent(292, UiText.Ju());
                __builder.AddContent(293, Engine.Model.Name);
                __builder.AddMarkupContent(294, UiText.JV());
                // LoadSeconds is cast to int, which drops any fraction, so 12.9 seconds shows as
                // 12.
                __builder.AddContent(295, (int)Engine.LoadSeconds);
                __builder.AddContent(296, UiText.GN());
                __builder.CloseElement();
                __builder.AddMarkupContent(297, UiText.Dd());
                __builder.OpenElement(298, UiText.bR());
                __builder.AddAttribute(299, UiText.br(), UiText.Fz());
                __builder.OpenElement(300, UiText.bR());
                // LoadPercent is formatted with UiText.Cc() under CultureInfo.InvariantCulture.
                // The number written into the attribute therefore uses the same separators on
                // every locale.
                __builder.AddAttribute(301, UiText.bX(), UiText.fA() + Engine.LoadPercent.ToString(UiText.Cc(), CultureInfo.InvariantCulture) + UiText.CD());
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (Engine.State == EngineState.Idle)
            {
                // An idle engine gets a static message and one button that runs
                // OpenModelsFromMenu.
                __builder.AddMarkupContent(302, UiText.Jv());
                __builder.OpenElement(303, UiText.bt());
                __builder.AddAttribute(304, UiText.br(), UiText.gj());
                __builder.AddAttribute<MouseEventArgs>(305, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenModelsFromMenu));
                __builder.AddContent(306, UiText.JW());
                __builder.CloseElement();
            }
            else if (Engine.State == EngineState.Error)
            {
                __builder.OpenElement(307, UiText.bw());
                // Engine.Message is added as text content, so it is encoded rather than parsed as
                // markup. The two buttons that follow run OpenModelsFromSidebar and
                // Engine.Restart.
                __builder.AddContent(308, Engine.Message);
                __builder.CloseElement();
                __builder.AddMarkupContent(309, UiText.Jw());
                __builder.OpenElement(310, UiText.bt());
                __builder.AddAttribute(311, UiText.br(), UiText.DB());
                __builder.AddAttribute<MouseEventArgs>(312, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenModelsFromSidebar));
                __builder.AddContent(313, UiText.JX());
                __builder.CloseElement();
                __builder.AddMarkupContent(314, UiText.Dd());
                __builder.OpenElement(315, UiText.bt());
                __builder.AddAttribute(316, UiText.br(), UiText.gj());
                // Engine.Restart is wrapped in an Action to pick the factory's parameterless
                // overload. The receiver is still this, so the page re-renders once the call
                // returns.
                __builder.AddAttribute<MouseEventArgs>(317, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, new Action(Engine.Restart)));
                __builder.AddContent(318, UiText.Jx());
                __builder.CloseElement();
            }
            else
            {
                // Every remaining state shows a button for OpenModelsFromHeader and a button that
                // runs Engine.Load, with Engine.Model.Name in its text.
                __builder.AddMarkupContent(319, UiText.JY());
                __builder.OpenElement(320, UiText.bt());
                __builder.AddAttribute(321, UiText.br(), UiText.DB());
                __builder.AddAttribute<MouseEventArgs>(322, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenModelsFromHeader));
                __builder.AddContent(323, UiText.Jy());
                __builder.CloseElement();
                __builder.AddMarkupContent(324, UiText.Dd());
                __builder.OpenElement(325, UiText.bt());
                __builder.AddAttribute(326, UiText.br(), UiText.gj());
                __builder.AddAttribute<MouseEventArgs>(327, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, new Action(Engine.Load)));
                __builder.OpenComponent<Icon>(328);
                __builder.AddComponentParameter(329, UiText.bY(), (object)UiText.JZ());
                __builder.AddComponentParameter(330, UiText.bZ(), (object)15);
                __builder.CloseComponent();
                __builder.AddContent(331, UiText.Jz());
                __builder.AddContent(332, Engine.Model.Name);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // lastError chooses which option panel renders. It is compared against several UiText
        // strings by value with string ==. A value matching none of them still renders the outer
        // elements with no options inside.
        if (lastError != null)
        {
            __builder.OpenElement(333, UiText.bR());
            __builder.AddAttribute(334, UiText.bX(), UiText.jA());
            // The element before the panel runs ClearPendingEdit on UiText.bV() and carries only a
            // UiText.bX() value.
            __builder.AddAttribute<MouseEventArgs>(335, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ClearPendingEdit));
            __builder.CloseElement();
            __builder.AddMarkupContent(336, UiText.bz());
            __builder.OpenElement(337, UiText.bR());
            __builder.AddAttribute(338, UiText.br(), UiText.ja() + (lastError == UiText.Ik() ? UiText.jB() : UiText.Bp()));
            // dimensions[0] and dimensions[1] are read on every render while lastError is set.
            // dimensions must therefore hold at least two entries then, or the indexing throws
            // before the panel is written.
            __builder.AddAttribute(339, UiText.bX(), UiText.jb() + FormatTemperature(dimensions[0]) + UiText.jC() + FormatTemperature(dimensions[1]));
            if (lastError == UiText.Ii())
            {
                __builder.AddMarkupContent(340, UiText.jc());
                // One button is made per languageOptions entry. It is marked current when
                // conversationTitle equals its prompt, and a ModeOptionItem per entry carries that
                // prompt to option.Apply.
                foreach (var (prompt, label, hint) in languageOptions)
                {
                    var option = new ModeOptionItem { Page = this, Prompt = prompt };
                    __builder.AddContent(341, CreateActionButton(conversationTitle == option.Prompt, label, hint, option.Apply));
                }
                __builder.OpenElement(342, UiText.bR());
                __builder.AddAttribute(343, UiText.br(), UiText.jD());
                __builder.OpenElement(344, UiText.bt());
                __builder.AddAttribute(345, UiText.br(), UiText.DU());
                // The panel's closing button runs ResetPendingEdit. The other option branches use
                // the same layout with a different handler each.
                __builder.AddAttribute<MouseEventArgs>(346, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ResetPendingEdit));
                __builder.OpenComponent<Icon>(347);
                __builder.AddComponentParameter(348, UiText.bY(), (object)UiText.em());
                __builder.AddComponentParameter(349, UiText.bZ(), (object)14);
                __builder.CloseComponent();
                __builder.AddContent(350, UiText.jd());
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (lastError == UiText.IJ())
            {
                __builder.AddMarkupContent(351, UiText.jE());
                __builder.OpenElement(352, UiText.bR());
                __builder.AddAttribute(353, UiText.br(), UiText.je());
                // The first knowledge button is current when placeholderText equals UiText.Go()
                // and runs ResetFocusTarget. One button per collection from
                // Knowledge.Store.Collections() follows it.
                __builder.AddContent(354, CreateActionButton(placeholderText == UiText.Go(), UiText.jF(), UiText.jf(), ResetFocusTarget));
                foreach (var collection in Knowledge.Store.Collections())
                {
                    // Each collection's key is UiText.jG() followed by its Id. placeholderText
                    // holding that same key marks the button as current, and item.Forward carries
                    // the key.
                    var item = new KnowledgeCollectionItem { Page = this, Key = UiText.jG() + collection.Id.ToString() };
                    // The count text has a singular case. Exactly 1 document shows UiText.jH(),
                    // while 0, 2 or 5 show the number formatted with UiText.bE() plus UiText.jg().
                    string count = collection.Documents != 1
                        ? collection.Documents.ToString(UiText.bE()) + UiText.jg()
                        : UiText.jH();
                    __builder.AddContent(355, CreateActionButton(placeholderText == item.Key, collection.Name, count, item.Forward));
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(356, UiText.cY());
                __builder.OpenElement(357, UiText.bR());
                __builder.AddAttribute(358, UiText.br(), UiText.jD());
                __builder.OpenElement(359, UiText.bt());
                __builder.AddAttribute(360, UiText.br(), UiText.DU());
                // OpenKnowledgeBase runs from the first button of the closing row. The button
                // after it appears only while a scope is chosen.
                __builder.AddAttribute<MouseEventArgs>(361, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenKnowledgeBase));
                __builder.OpenComponent<Icon>(362);
                __builder.AddComponentParameter(363, UiText.bY(), (object)UiText.Cn());
                __builder.AddComponentParameter(364, UiText.bZ(), (object)14);
                __builder.CloseComponent();
                __builder.AddMarkupContent(365, UiText.jh());
                __builder.CloseElement();
                // placeholderText is read through .Length here and in the composer, so it must
                // never be null when either renders. An empty value hides the button that runs
                // ClearFocusTarget.
                if (placeholderText.Length > 0)
                {
                    __builder.OpenElement(366, UiText.bt());
                    __builder.AddAttribute(367, UiText.br(), UiText.DU());
                    __builder.AddAttribute<MouseEventArgs>(368, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ClearFocusTarget));
                    __builder.OpenComponent<Icon>(369);
                    __builder.AddComponentParameter(370, UiText.bY(), (object)UiText.em());
                    __builder.AddComponentParameter(371, UiText.bZ(), (object)14);
                    __builder.CloseComponent();
                    __builder.AddContent(372, UiText.jI());
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (lastError == UiText.Ij())
            {
                __builder.AddMarkupContent(373, UiText.ji());
                foreach (var (value, label, hint) in modelOptions)
                {
                    var forwarder = new ValueForwarder { Page = this, Value = value };
                    // Buttons from modelOptions compare their value with Cfg.Value.WebDepth to
                    // mark the current one. A ValueForwarder per entry carries that value to
                    // Forward, and RetryPendingEdit runs from the button below.
                    __builder.AddContent(374, CreateActionButton(Cfg.Value.WebDepth == forwarder.Value, label, hint, forwarder.Forward));
                }
                __builder.OpenElement(375, UiText.bR());
                __builder.AddAttribute(376, UiText.br(), UiText.jD());
                __builder.OpenElement(377, UiText.bt());
                __builder.AddAttribute(378, UiText.br(), UiText.DU());
                __builder.AddAttribute<MouseEventArgs>(379, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, RetryPendingEdit));
                __builder.OpenComponent<Icon>(380);
                __builder.AddComponentParameter(381, UiText.bY(), (object)UiText.em());
                __builder.AddComponentParameter(382, UiText.bZ(), (object)14);
                __builder.CloseComponent();
                __builder.AddContent(383, UiText.jJ());
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (lastError == UiText.Ik())
            {
                // This branch's panel also got the UiText.jB() suffix in the class built above. It
                // holds static content followed by two option buttons.
                __builder.OpenElement(384, UiText.bR());
                __builder.AddAttribute(385, UiText.br(), UiText.jj());
                __builder.OpenElement(386, UiText.bR());
                __builder.AddAttribute(387, UiText.br(), UiText.jK());
                __builder.OpenElement(388, UiText.bw());
                __builder.AddAttribute(389, UiText.br(), UiText.jk());
                __builder.OpenComponent<Icon>(390);
                __builder.AddComponentParameter(391, UiText.bY(), (object)UiText.hz());
                __builder.AddComponentParameter(392, UiText.bZ(), (object)20);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(393, UiText.Gj());
                __builder.AddMarkupContent(394, UiText.jL());
                __builder.CloseElement();
                __builder.AddMarkupContent(395, UiText.dz());
                __builder.AddMarkupContent(396, UiText.jl());
                __builder.OpenElement(397, UiText.jM());
                __builder.OpenElement(398, UiText.jm());
                __builder.OpenComponent<Icon>(399);
                __builder.AddComponentParameter(400, UiText.bY(), (object)UiText.ce());
                __builder.AddComponentParameter(401, UiText.bZ(), (object)14);
                __builder.AddComponentParameter(402, UiText.Jl(), (object)2.4);
                __builder.CloseComponent();
                __builder.AddMarkupContent(403, UiText.jN());
                __builder.CloseElement();
                __builder.AddMarkupContent(404, UiText.Gj());
                __builder.OpenElement(405, UiText.jm());
                __builder.OpenComponent<Icon>(406);
                __builder.AddComponentParameter(407, UiText.bY(), (object)UiText.ce());
                __builder.AddComponentParameter(408, UiText.bZ(), (object)14);
                __builder.AddComponentParameter(409, UiText.Jl(), (object)2.4);
                __builder.CloseComponent();
                __builder.AddMarkupContent(410, UiText.jn());
                __builder.CloseElement();
                __builder.AddMarkupContent(411, UiText.Gj());
                __builder.OpenElement(412, UiText.jm());
                __builder.OpenComponent<Icon>(413);
                __builder.AddComponentParameter(414, UiText.bY(), (object)UiText.ce());
                __builder.AddComponentParameter(415, UiText.bZ(), (object)14);
                __builder.AddComponentParameter(416, UiText.Jl(), (object)2.4);
                __builder.CloseComponent();
                __builder.AddMarkupContent(417, UiText.jO());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(418, UiText.dz());
                __builder.OpenElement(419, UiText.bR());
                __builder.AddAttribute(420, UiText.br(), UiText.jo());
                __builder.OpenComponent<Icon>(421);
                __builder.AddComponentParameter(422, UiText.bY(), (object)UiText.dc());
                __builder.AddComponentParameter(423, UiText.bZ(), (object)14);
                __builder.CloseComponent();
                __builder.AddMarkupContent(424, UiText.jP());
                __builder.CloseElement();
                __builder.CloseElement();
                // Exactly one of the two buttons is current for any refinePasses of zero or more.
                // A count of 0 marks the HideEditor button, and 1 or more marks the ShowEditor
                // one. A negative count would mark neither.
                __builder.AddContent(425, CreateActionButton(refinePasses == 0, UiText.jp(), UiText.jQ(), HideEditor));
                __builder.AddContent(426, CreateActionButton(refinePasses > 0, UiText.jq(), UiText.jR(), ShowEditor));
            }
            else if (lastError == UiText.IK())
            {
                __builder.AddMarkupContent(427, UiText.jr());
                // With no saved schema, the first button is current and the second offers
                // UiText.jT(). Once savedJsonSchema is set, the second button is current with
                // UiText.jU() text. Both forms of the second button run BeginSchemaEdit, and the
                // first runs ClearCurrentTitle.
                __builder.AddContent(428, CreateActionButton(savedJsonSchema == null, UiText.jS(), UiText.js(), ClearCurrentTitle));
                if (savedJsonSchema == null)
                {
                    __builder.AddContent(429, CreateActionButton(false, UiText.jT(), UiText.jt(), BeginSchemaEdit));
                }
                else
                {
                    __builder.AddContent(430, CreateActionButton(true, UiText.jU(), UiText.ju(), BeginSchemaEdit));
                }
                __builder.OpenElement(431, UiText.bR());
                __builder.AddAttribute(432, UiText.br(), UiText.jD());
                __builder.OpenElement(433, UiText.bt());
                __builder.AddAttribute(434, UiText.br(), UiText.DU());
                // SaveEditedText runs from the bottom button of this branch.
                __builder.AddAttribute<MouseEventArgs>(435, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditedText));
                __builder.OpenComponent<Icon>(436);
                __builder.AddComponentParameter(437, UiText.bY(), (object)UiText.em());
                __builder.AddComponentParameter(438, UiText.bZ(), (object)14);
                __builder.CloseComponent();
                __builder.AddContent(439, UiText.jV());
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.OpenElement(440, UiText.bR());
        // The composer appends UiText.eP() when the engine is not ready, and UiText.Bp()
        // otherwise. SetModelPicker receives the composer's reference.
        __builder.AddAttribute(441, UiText.br(), UiText.jv() + (Engine.IsReady ? UiText.Bp() : UiText.eP()));
        __builder.AddElementReferenceCapture(442, SetModelPicker);
        // The tray shows when there are image attachments or activeRequests is above zero. Each
        // pending request adds one UiText.jZ() item after the images, so 2 requests and no images
        // give a tray of two items.
        if (imageAttachments.Count > 0 || activeRequests > 0)
        {
            __builder.OpenElement(443, UiText.bR());
            __builder.AddAttribute(444, UiText.br(), UiText.jW());
            foreach (var image in imageAttachments)
            {
                // An ImageAttachmentRemover per image fixes which attachment remover.Remove drops.
                // The tooltip comes from DescribeImage.
                var remover = new ImageAttachmentRemover { Page = this, Attachment = image };
                string thumb = ImageStore.Thumb(remover.Attachment);
                __builder.OpenElement(445, UiText.bw());
                __builder.AddAttribute(446, UiText.br(), UiText.jw());
                __builder.AddAttribute(447, UiText.bv(), DescribeImage(remover.Attachment));
                // When ImageStore.Thumb gives null, an icon is drawn instead of the image element.
                // Otherwise the thumbnail string becomes the UiText.jx() value and the
                // attachment's Name becomes UiText.jY().
                if (thumb != null)
                {
                    __builder.OpenElement(448, UiText.jX());
                    __builder.AddAttribute(449, UiText.jx(), thumb);
                    __builder.AddAttribute(450, UiText.jY(), remover.Attachment.Name);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(451, UiText.bw());
                    __builder.AddAttribute(452, UiText.br(), UiText.jy());
                    __builder.OpenComponent<Icon>(453);
                    __builder.AddComponentParameter(454, UiText.bY(), (object)UiText.dQ());
                    __builder.AddComponentParameter(455, UiText.bZ(), (object)20);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                __builder.OpenElement(456, UiText.bt());
                __builder.AddAttribute(457, UiText.bv(), UiText.Ea());
                __builder.AddAttribute<MouseEventArgs>(458, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, remover.Remove));
                __builder.OpenComponent<Icon>(459);
                __builder.AddComponentParameter(460, UiText.bY(), (object)UiText.em());
                __builder.AddComponentParameter(461, UiText.bZ(), (object)13);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            for (int pending = 0; pending < activeRequests; pending++)
            {
                __builder.AddMarkupContent(462, UiText.jZ());
            }
            __builder.CloseElement();
        }
        // File attachments are listed apart from images. Each entry shows its name and FormatBytes
        // of its Size, and its remove button is bound to its own AttachmentItem.
        if (attachments.Count > 0)
        {
            __builder.OpenElement(463, UiText.bR());
            __builder.AddAttribute(464, UiText.br(), UiText.jz());
            foreach (var file in attachments)
            {
                var item = new AttachmentItem { Page = this, Attachment = file };
                __builder.OpenElement(465, UiText.bw());
                __builder.AddAttribute(466, UiText.br(), UiText.KA());
                __builder.AddAttribute(467, UiText.bv(), item.Attachment.Name);
                __builder.OpenComponent<Icon>(468);
                __builder.AddComponentParameter(469, UiText.bY(), (object)UiText.gf());
                __builder.AddComponentParameter(470, UiText.bZ(), (object)16);
                __builder.CloseComponent();
                __builder.AddMarkupContent(471, UiText.dz());
                __builder.OpenElement(472, UiText.bw());
                __builder.AddAttribute(473, UiText.br(), UiText.Ka());
                __builder.AddContent(474, item.Attachment.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(475, UiText.dz());
                __builder.OpenElement(476, UiText.bw());
                __builder.AddAttribute(477, UiText.br(), UiText.KB());
                __builder.AddContent(478, FormatBytes(item.Attachment.Size));
                __builder.CloseElement();
                __builder.AddMarkupContent(479, UiText.dz());
                __builder.OpenElement(480, UiText.bt());
                __builder.AddAttribute(481, UiText.bv(), UiText.Ea());
                __builder.AddAttribute<MouseEventArgs>(482, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, item.Remove));
                __builder.OpenComponent<Icon>(483);
                __builder.AddComponentParameter(484, UiText.bY(), (object)UiText.em());
                __builder.AddComponentParameter(485, UiText.bZ(), (object)14);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.OpenElement(486, UiText.dI());
        __builder.AddAttribute(487, UiText.dJ(), UiText.Kb());
        // The UiText.du() value comes from GetWebSearchLabel(), so it follows that method's result
        // on every render.
        __builder.AddAttribute(488, UiText.du(), GetWebSearchLabel());
        __builder.AddAttribute(489, UiText.dL(), BindConverter.FormatValue(draftMessage));
        // The message box binds draftMessage with SendDraftAsync as its setter. Every UiText.dl()
        // event passes the new text to SendDraftAsync, and the binder awaits the returned Task.
        // What SendDraftAsync does with the text decides what draftMessage holds afterwards.
        __builder.AddAttribute<ChangeEventArgs>(490, UiText.dl(), EventCallback.Factory.CreateBinder(this, RuntimeHelpers.CreateInferredBindSetter<string>(new Func<string, Task>(SendDraftAsync), draftMessage), draftMessage));
        __builder.SetUpdatesAttributeName(UiText.dL());
        // SetSidebarElement receives the message box's reference.
        __builder.AddElementReferenceCapture(491, SetSidebarElement);
        __builder.CloseElement();
        __builder.AddMarkupContent(492, UiText.bz());
        __builder.OpenElement(493, UiText.bR());
        __builder.AddAttribute(494, UiText.br(), UiText.KC());
        __builder.OpenElement(495, UiText.bR());
        __builder.AddAttribute(496, UiText.br(), UiText.Kc());
        __builder.OpenElement(497, UiText.cV());
        __builder.AddAttribute(498, UiText.cv(), UiText.gf());
        // The single-argument AddAttribute adds UiText.KD() as a boolean attribute with the value
        // true.
        __builder.AddAttribute(499, UiText.KD());
        __builder.AddAttribute(500, UiText.bX(), UiText.cB());
        // SetKnowledgeButton receives this input element's reference.
        __builder.AddElementReferenceCapture(501, SetKnowledgeButton);
        __builder.CloseElement();
        __builder.AddMarkupContent(502, UiText.cf());
        __builder.OpenElement(503, UiText.bt());
        __builder.AddAttribute(504, UiText.br(), UiText.Kd());
        __builder.AddAttribute(505, UiText.bv(), UiText.KE());
        // InvokeKnowledgeAsync runs from the button beside that input, with the UiText.KE()
        // tooltip.
        __builder.AddAttribute<MouseEventArgs>(506, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, InvokeKnowledgeAsync));
        __builder.OpenComponent<Icon>(507);
        __builder.AddComponentParameter(508, UiText.bY(), (object)UiText.Ke());
        __builder.AddComponentParameter(509, UiText.bZ(), (object)16);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(510, UiText.cf());
        __builder.OpenElement(511, UiText.bw());
        __builder.AddAttribute(512, UiText.br(), UiText.KF());
        // SetInputBox receives the wrapper around the thinking toggle.
        __builder.AddElementReferenceCapture(513, SetInputBox);
        __builder.OpenElement(514, UiText.bt());
        __builder.AddAttribute(515, UiText.br(), UiText.Kf() + (thinkingEnabled ? UiText.dy() : UiText.Bp()));
        // The tooltip has three cases. Thinking off gives UiText.Kh(). Thinking on with a model
        // that has ReasoningEffort gives UiText.Kg(), FindPresetLabel(conversationTitle) and
        // UiText.KH(). Thinking on without it gives UiText.KG().
        __builder.AddAttribute(516, UiText.bv(), !thinkingEnabled
            ? UiText.Kh()
            : Engine.Model.ReasoningEffort
                ? UiText.Kg() + FindPresetLabel(conversationTitle) + UiText.KH()
                : UiText.KG());
        __builder.AddAttribute<MouseEventArgs>(517, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ToggleThinking));
        __builder.OpenComponent<Icon>(518);
        __builder.AddComponentParameter(519, UiText.bY(), (object)UiText.KI());
        __builder.AddComponentParameter(520, UiText.bZ(), (object)15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(521, UiText.Ki());
        // The extra icon appears only when thinking is on and the model has ReasoningEffort, the
        // same pair that selects the middle tooltip.
        if (thinkingEnabled && Engine.Model.ReasoningEffort)
        {
            __builder.OpenComponent<Icon>(522);
            __builder.AddComponentParameter(523, UiText.bY(), (object)UiText.hk());
            __builder.AddComponentParameter(524, UiText.bZ(), (object)12);
            __builder.AddComponentParameter(525, UiText.ev(), (object)UiText.KJ());
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        // The knowledge toggle renders only while Knowledge.Available is true. Its marked state
        // and label both come from placeholderText, and SetSendButton receives its wrapper.
        if (Knowledge.Available)
        {
            __builder.OpenElement(526, UiText.bw());
            __builder.AddAttribute(527, UiText.br(), UiText.KF());
            __builder.AddElementReferenceCapture(528, SetSendButton);
            __builder.OpenElement(529, UiText.bt());
            __builder.AddAttribute(530, UiText.br(), UiText.Kf() + (placeholderText.Length > 0 ? UiText.dy() : UiText.Bp()));
            __builder.AddAttribute(531, UiText.bv(), placeholderText.Length > 0
                ? UiText.KK() + Knowledge.ScopeName(placeholderText).ToLowerInvariant() + UiText.Kk()
                : UiText.Kj());
            __builder.AddAttribute<MouseEventArgs>(532, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ShowKnowledgeHint));
            __builder.OpenComponent<Icon>(533);
            __builder.AddComponentParameter(534, UiText.bY(), (object)UiText.Cn());
            __builder.AddComponentParameter(535, UiText.bZ(), (object)15);
            __builder.CloseComponent();
            __builder.OpenElement(536, UiText.bw());
            __builder.AddAttribute(537, UiText.br(), UiText.KL());
            __builder.AddContent(538, placeholderText.Length > 0 ? Knowledge.ScopeName(placeholderText) : UiText.Kl());
            __builder.CloseElement();
            __builder.AddMarkupContent(539, UiText.dz());
            __builder.OpenComponent<Icon>(540);
            __builder.AddComponentParameter(541, UiText.bY(), (object)UiText.hk());
            __builder.AddComponentParameter(542, UiText.bZ(), (object)12);
            __builder.AddComponentParameter(543, UiText.ev(), (object)UiText.KJ());
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(544, UiText.bw());
        __builder.AddAttribute(545, UiText.br(), UiText.KF());
        // SetScrollAnchor receives the wrapper of the web search toggle.
        __builder.AddElementReferenceCapture(546, SetScrollAnchor);
        __builder.OpenElement(547, UiText.bt());
        __builder.AddAttribute(548, UiText.br(), UiText.Kf() + (webSearchEnabled ? UiText.dy() : UiText.Bp()));
        // With web search on, the tooltip names the depth from
        // WebSearchService.DepthName(Cfg.Value.WebDepth). With it off, the tooltip is UiText.KM().
        // A click runs ToggleWebSearchWithHint in both states.
        __builder.AddAttribute(549, UiText.bv(), webSearchEnabled
            ? UiText.Km() + WebSearchService.DepthName(Cfg.Value.WebDepth) + UiText.KN()
            : UiText.KM());
        __builder.AddAttribute<MouseEventArgs>(550, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ToggleWebSearchWithHint));
        __builder.OpenComponent<Icon>(551);
        __builder.AddComponentParameter(552, UiText.bY(), (object)UiText.iY());
        __builder.AddComponentParameter(553, UiText.bZ(), (object)15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(554, UiText.Kn());
        if (webSearchEnabled)
        {
            __builder.OpenComponent<Icon>(555);
            __builder.AddComponentParameter(556, UiText.bY(), (object)UiText.hk());
            __builder.AddComponentParameter(557, UiText.bZ(), (object)12);
            __builder.AddComponentParameter(558, UiText.ev(), (object)UiText.KJ());
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(559, UiText.cf());
        __builder.OpenElement(560, UiText.bw());
        __builder.AddAttribute(561, UiText.br(), UiText.KF());
        // SetChatContainer receives the wrapper of the JSON mode toggle.
        __builder.AddElementReferenceCapture(562, SetChatContainer);
        __builder.OpenElement(563, UiText.bt());
        __builder.AddAttribute(564, UiText.br(), UiText.Kf() + (jsonModeEnabled ? UiText.dy() : UiText.Bp()));
        // JSON mode has three tooltips: off gives UiText.KO(), on without a saved schema gives
        // UiText.KP(), and on with one gives UiText.Ko().
        __builder.AddAttribute(565, UiText.bv(), jsonModeEnabled
            ? (savedJsonSchema == null ? UiText.KP() : UiText.Ko())
            : UiText.KO());
        __builder.AddAttribute<MouseEventArgs>(566, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ToggleJsonModeWithHint));
        __builder.OpenComponent<Icon>(567);
        __builder.AddComponentParameter(568, UiText.bY(), (object)UiText.Kp());
        __builder.AddComponentParameter(569, UiText.bZ(), (object)15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(570, UiText.KQ());
        if (jsonModeEnabled)
        {
            __builder.OpenComponent<Icon>(571);
            __builder.AddComponentParameter(572, UiText.bY(), (object)UiText.hk());
            __builder.AddComponentParameter(573, UiText.bZ(), (object)12);
            __builder.AddComponentParameter(574, UiText.ev(), (object)UiText.KJ());
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(575, UiText.cf());
        __builder.OpenElement(576, UiText.bw());
        __builder.AddAttribute(577, UiText.br(), UiText.KF());
        // SetMenuButton receives the wrapper of the refine button.
        __builder.AddElementReferenceCapture(578, SetMenuButton);
        __builder.OpenElement(579, UiText.bt());
        // The refine button is marked when refinePasses is above zero. Its click only runs
        // ShowRefineHint.
        __builder.AddAttribute(580, UiText.br(), UiText.Kq() + (refinePasses > 0 ? UiText.dy() : UiText.Bp()));
        __builder.AddAttribute(581, UiText.bv(), refinePasses > 0 ? UiText.Kr() : UiText.KR());
        __builder.AddAttribute<MouseEventArgs>(582, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ShowRefineHint));
        __builder.OpenComponent<Icon>(583);
        __builder.AddComponentParameter(584, UiText.bY(), (object)UiText.hz());
        __builder.AddComponentParameter(585, UiText.bZ(), (object)15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(586, UiText.KS());
        __builder.OpenComponent<Icon>(587);
        __builder.AddComponentParameter(588, UiText.bY(), (object)UiText.hk());
        __builder.AddComponentParameter(589, UiText.bZ(), (object)12);
        __builder.AddComponentParameter(590, UiText.ev(), (object)UiText.KJ());
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(591, UiText.cf());
        __builder.OpenElement(592, UiText.bt());
        // The sampling button is marked whenever activeSampling.Preset differs from UiText.IO().
        // Its tooltip joins the preset Name with Summary(thinkingEnabled), and the visible label
        // is the Name alone.
        __builder.AddAttribute(593, UiText.br(), UiText.Kf() + (activeSampling.Preset != UiText.IO() ? UiText.dy() : UiText.Bp()));
        __builder.AddAttribute(594, UiText.bv(), UiText.Ks() + activeSampling.Name + UiText.Ic() + activeSampling.Summary(thinkingEnabled) + UiText.KT());
        __builder.AddAttribute<MouseEventArgs>(595, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, OpenSamplingEditor));
        __builder.OpenComponent<Icon>(596);
        __builder.AddComponentParameter(597, UiText.bY(), (object)UiText.iq());
        __builder.AddComponentParameter(598, UiText.bZ(), (object)15);
        __builder.CloseComponent();
        __builder.OpenElement(599, UiText.bw());
        __builder.AddContent(600, activeSampling.Name);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The ring renders only when contextTokensUsed has a value and Engine.MaxContext is above
        // zero. That test also keeps the division below from dividing by zero.
        if (contextTokensUsed is int used && Engine.MaxContext > 0)
        {
            // fill is the used share, capped at 1. 3000 used of 4096 gives about 0.7324, while
            // 5000 of 4096 gives 1 instead of about 1.22.
            double fill = Math.Min(1d, (double)used / Engine.MaxContext);
            __builder.OpenElement(601, UiText.bw());
            __builder.AddAttribute(602, UiText.br(), UiText.Kt());
            __builder.AddAttribute(603, UiText.bv(), UiText.KU() + FormatCount(used) + UiText.hl() + FormatCount(Engine.MaxContext) + UiText.IH());
            __builder.OpenElement(604, UiText.Ku());
            __builder.AddAttribute(605, UiText.br(), UiText.KV());
            __builder.AddAttribute(606, UiText.Kv(), UiText.KW());
            __builder.AddMarkupContent(607, UiText.Kw());
            __builder.OpenElement(608, UiText.KX());
            __builder.AddAttribute(609, UiText.Kx(), UiText.KY());
            __builder.AddAttribute(610, UiText.Ky(), UiText.KY());
            __builder.AddAttribute(611, UiText.KZ(), UiText.Kz());
            __builder.AddAttribute(612, UiText.kA(), UiText.ka());
            // Above 0.9 the value switches to UiText.kC(), and exactly 0.9 still uses UiText.kb().
            __builder.AddAttribute(613, UiText.kB(), fill > 0.9 ? UiText.kC() : UiText.kb());
            __builder.AddAttribute(614, UiText.kc(), UiText.kD());
            // The written length is fill times 94.25, formatted with UiText.eg() under the
            // invariant culture. 0.7324 gives about 69.03 before formatting, and a full context
            // gives 94.25.
            __builder.AddAttribute(615, UiText.kd(), (fill * 94.25).ToString(UiText.eg(), CultureInfo.InvariantCulture) + UiText.kE());
            __builder.AddAttribute(616, UiText.ke(), UiText.kF());
            __builder.AddAttribute(617, UiText.kf(), UiText.kG());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(618, UiText.cY());
            __builder.OpenElement(619, UiText.bw());
            __builder.AddAttribute(620, UiText.br(), UiText.kg());
            __builder.AddContent(621, FormatCount(used));
            __builder.AddContent(622, UiText.FZ());
            __builder.AddContent(623, FormatCount(Engine.MaxContext));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // While Busy, the same button switches icon, title and class to the UiText.HR() state, and
        // StopOrSend remains its handler. StopOrSend therefore has to handle both the send and the
        // busy case.
        __builder.OpenElement(624, UiText.bt());
        __builder.AddAttribute(625, UiText.br(), UiText.kH() + (Busy ? UiText.HR() : UiText.Bp()));
        __builder.AddAttribute(626, UiText.kh(), Busy ? UiText.HR() : UiText.JT());
        // UiText.eP() is true only when the page is not Busy and CanSend() returns false. While
        // Busy the && stops before CanSend runs, so the value stays false for as long as a
        // response is generated.
        __builder.AddAttribute(627, UiText.eP(), !Busy && !CanSend());
        __builder.AddAttribute(628, UiText.bv(), Busy ? UiText.ki() : UiText.kI());
        __builder.AddAttribute<MouseEventArgs>(629, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, StopOrSend));
        // SetHeaderElement receives the reference of the send button.
        __builder.AddElementReferenceCapture(630, SetHeaderElement);
        __builder.OpenComponent<Icon>(631);
        __builder.AddComponentParameter(632, UiText.bY(), (object)(Busy ? UiText.HR() : UiText.JT()));
        __builder.AddComponentParameter(633, UiText.bZ(), (object)18);
        __builder.AddComponentParameter(634, UiText.Jl(), (object)2.4);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(635, UiText.Cd());
        __builder.OpenElement(636, UiText.bR());
        __builder.AddAttribute(637, UiText.br(), UiText.kJ());
        __builder.OpenElement(638, UiText.bw());
        // The footer text switches on webSearchEnabled. Its small button is a second caller of
        // Ui.OpenSupport.
        __builder.AddContent(639, webSearchEnabled ? UiText.kK() : UiText.kj());
        __builder.CloseElement();
        __builder.AddMarkupContent(640, UiText.bz());
        __builder.AddMarkupContent(641, UiText.kk());
        __builder.OpenElement(642, UiText.bw());
        __builder.AddAttribute(643, UiText.br(), UiText.kL());
        __builder.AddMarkupContent(644, UiText.hV());
        __builder.OpenElement(645, UiText.bt());
        __builder.AddAttribute(646, UiText.br(), UiText.kl());
        __builder.AddAttribute<MouseEventArgs>(647, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, Ui.OpenSupport));
        __builder.OpenComponent<Icon>(648);
        __builder.AddComponentParameter(649, UiText.bY(), (object)UiText.Cu());
        __builder.AddComponentParameter(650, UiText.bZ(), (object)12);
        __builder.CloseComponent();
        __builder.AddContent(651, UiText.kM());
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The schema drawer is a backdrop whose UiText.bV() runs CloseDrawer, around an inner
        // panel that stops propagation of that event. Clicks inside the panel never reach
        // CloseDrawer. The two overlays below follow the same pattern.
        if (isDrawerOpen)
        {
            __builder.OpenElement(652, UiText.bR());
            __builder.AddAttribute(653, UiText.br(), UiText.km());
            __builder.AddAttribute<MouseEventArgs>(654, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
            __builder.OpenElement(655, UiText.bR());
            __builder.AddAttribute(656, UiText.br(), UiText.kN());
            WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 657, UiText.bV(), true);
            __builder.OpenElement(658, UiText.bR());
            __builder.AddAttribute(659, UiText.br(), UiText.kn());
            __builder.OpenElement(660, UiText.bR());
            __builder.AddMarkupContent(661, UiText.kO());
            __builder.OpenElement(662, UiText.dF());
            __builder.AddContent(663, UiText.ko());
            // The heading ends with UiText.kp() when no conversation is active and with
            // UiText.kP() otherwise.
            __builder.AddContent(664, activeConversation == null ? UiText.kp() : UiText.kP());
            __builder.AddMarkupContent(665, UiText.kQ());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(666, UiText.Cd());
            __builder.OpenElement(667, UiText.bR());
            __builder.AddAttribute(668, UiText.br(), UiText.kq());
            __builder.OpenElement(669, UiText.dI());
            __builder.AddAttribute(670, UiText.br(), UiText.fN());
            __builder.AddAttribute(671, UiText.dJ(), UiText.kR());
            __builder.AddAttribute(672, UiText.bX(), UiText.kr());
            __builder.AddAttribute(673, UiText.dK(), UiText.dk());
            __builder.AddAttribute(674, UiText.du(), UiText.kS());
            // The editor text is schemaDraft, written back through SetTagFilter on UiText.dl().
            // Closing takes three different handlers: the backdrop runs CloseDrawer, the first
            // button HideDrawer and the save button SaveJsonSchema.
            __builder.AddAttribute(675, UiText.dL(), BindConverter.FormatValue(schemaDraft));
            __builder.AddAttribute<ChangeEventArgs>(676, UiText.dl(), EventCallback.Factory.CreateBinder(this, new Action<string>(SetTagFilter), schemaDraft));
            __builder.SetUpdatesAttributeName(UiText.dL());
            __builder.CloseElement();
            // schemaError appears only when non-null, as encoded text content under the editor.
            if (schemaError != null)
            {
                __builder.OpenElement(677, UiText.dF());
                __builder.AddAttribute(678, UiText.br(), UiText.ks());
                __builder.AddAttribute(679, UiText.bX(), UiText.kT());
                __builder.AddContent(680, schemaError);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(681, UiText.Cd());
            __builder.OpenElement(682, UiText.bR());
            __builder.AddAttribute(683, UiText.br(), UiText.kt());
            __builder.OpenElement(684, UiText.bt());
            __builder.AddAttribute(685, UiText.br(), UiText.gg());
            __builder.AddAttribute<MouseEventArgs>(686, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, HideDrawer));
            __builder.AddContent(687, UiText.ej());
            __builder.CloseElement();
            __builder.AddMarkupContent(688, UiText.bz());
            __builder.OpenElement(689, UiText.bt());
            __builder.AddAttribute(690, UiText.br(), UiText.et());
            __builder.AddAttribute<MouseEventArgs>(691, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, SaveJsonSchema));
            __builder.AddContent(692, UiText.kU());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The preset buttons, sliders and seed field read draftSampling, not activeSampling, and
        // ApplySampling is the save button's handler. The backdrop runs CloseSettings, the close
        // icon HideSettings and the cancel button DismissSettings.
        if (isSamplingEditorOpen)
        {
            __builder.OpenElement(693, UiText.bR());
            __builder.AddAttribute(694, UiText.br(), UiText.km());
            __builder.AddAttribute<MouseEventArgs>(695, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CloseSettings));
            __builder.OpenElement(696, UiText.bR());
            __builder.AddAttribute(697, UiText.br(), UiText.ku());
            WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 698, UiText.bV(), true);
            __builder.OpenElement(699, UiText.bR());
            __builder.AddAttribute(700, UiText.br(), UiText.kn());
            __builder.OpenElement(701, UiText.bR());
            __builder.AddAttribute(702, UiText.bX(), UiText.eS());
            __builder.AddMarkupContent(703, UiText.kV());
            __builder.OpenElement(704, UiText.dF());
            __builder.AddContent(705, UiText.kv());
            __builder.AddContent(706, activeConversation == null ? UiText.kp() : UiText.kP());
            __builder.AddContent(707, UiText.Ep());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(708, UiText.bz());
            __builder.OpenElement(709, UiText.bt());
            __builder.AddAttribute(710, UiText.br(), UiText.dD());
            __builder.AddAttribute(711, UiText.bv(), UiText.kW());
            __builder.AddAttribute<MouseEventArgs>(712, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, HideSettings));
            __builder.OpenComponent<Icon>(713);
            __builder.AddComponentParameter(714, UiText.bY(), (object)UiText.em());
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(715, UiText.Cd());
            __builder.OpenElement(716, UiText.bR());
            __builder.AddAttribute(717, UiText.br(), UiText.kq());
            __builder.OpenElement(718, UiText.bR());
            __builder.AddAttribute(719, UiText.br(), UiText.kw());
            foreach (var (name, label, hint) in SamplingOptions.Presets)
            {
                // A NameForwarder per preset holds its name for preset.Apply. The button is marked
                // when draftSampling.Preset equals that name.
                var preset = new NameForwarder { Page = this, Name = name };
                __builder.OpenElement(720, UiText.bt());
                __builder.AddAttribute(721, UiText.br(), UiText.kX() + (draftSampling.Preset == preset.Name ? UiText.dy() : UiText.Bp()));
                __builder.AddAttribute<MouseEventArgs>(722, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, preset.Apply));
                __builder.OpenElement(723, UiText.cy());
                __builder.AddContent(724, label);
                __builder.CloseElement();
                __builder.OpenElement(725, UiText.dA());
                __builder.AddContent(726, hint);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(727, UiText.bz());
            __builder.OpenElement(728, UiText.bR());
            // The slider block appends UiText.Bp() when the draft preset equals UiText.In(), and
            // UiText.kY() for every other preset.
            __builder.AddAttribute(729, UiText.br(), UiText.kx() + (draftSampling.Preset == UiText.In() ? UiText.Bp() : UiText.kY()));
            // values is computed once per render from draftSampling.Values(thinkingEnabled), so
            // all seven sliders show one snapshot. Its items go in order to the sliders paired
            // with SetTemperature, SetTopP, SetTopK, SetMinP, SetPresencePenalty,
            // SetFrequencyPenalty and SetRepetitionPenalty.
            var values = draftSampling.Values(thinkingEnabled);
            // Each SliderRow takes one item of values and three numbers. Here they are 0, 2 and
            // 0.05, and a change calls SetTemperature with the new double.
            __builder.OpenComponent<SliderRow>(730);
            __builder.AddComponentParameter(731, UiText.cn(), (object)UiText.ky());
            __builder.AddComponentParameter(732, UiText.kZ(), (object)UiText.kz());
            __builder.AddComponentParameter(733, UiText.LA(), (object)values.Item1);
            __builder.AddComponentParameter(734, UiText.La(), (object)0d);
            __builder.AddComponentParameter(735, UiText.LB(), (object)2d);
            __builder.AddComponentParameter(736, UiText.Lb(), (object)0.05);
            __builder.AddComponentParameter(737, UiText.LC(), (object)EventCallback.Factory.Create<double>(this, SetTemperature));
            __builder.CloseComponent();
            __builder.AddMarkupContent(738, UiText.cf());
            // The SetTopP slider takes 0.05, 1 and 0.01, so its first number is above zero, unlike
            // the temperature slider.
            __builder.OpenComponent<SliderRow>(739);
            __builder.AddComponentParameter(740, UiText.cn(), (object)UiText.Lc());
            __builder.AddComponentParameter(741, UiText.kZ(), (object)UiText.LD());
            __builder.AddComponentParameter(742, UiText.LA(), (object)values.Item2);
            __builder.AddComponentParameter(743, UiText.La(), (object)0.05);
            __builder.AddComponentParameter(744, UiText.LB(), (object)1d);
            __builder.AddComponentParameter(745, UiText.Lb(), (object)0.01);
            __builder.AddComponentParameter(746, UiText.LC(), (object)EventCallback.Factory.Create<double>(this, SetTopP));
            __builder.CloseComponent();
            __builder.AddMarkupContent(747, UiText.cf());
            __builder.OpenComponent<SliderRow>(748);
            __builder.AddComponentParameter(749, UiText.cn(), (object)UiText.Ld());
            __builder.AddComponentParameter(750, UiText.kZ(), (object)UiText.LE());
            // Item3 is converted to double because this slider, like the others, reports doubles,
            // and SetTopK takes a double. The numbers for this slider are 0, 200 and 1.
            __builder.AddComponentParameter(751, UiText.LA(), (object)(double)values.Item3);
            __builder.AddComponentParameter(752, UiText.La(), (object)0d);
            __builder.AddComponentParameter(753, UiText.LB(), (object)200d);
            __builder.AddComponentParameter(754, UiText.Lb(), (object)1d);
            __builder.AddComponentParameter(755, UiText.LC(), (object)EventCallback.Factory.Create<double>(this, SetTopK));
            __builder.CloseComponent();
            __builder.AddMarkupContent(756, UiText.cf());
            __builder.OpenComponent<SliderRow>(757);
            __builder.AddComponentParameter(758, UiText.cn(), (object)UiText.Le());
            __builder.AddComponentParameter(759, UiText.kZ(), (object)UiText.LF());
            __builder.AddComponentParameter(760, UiText.LA(), (object)values.Item4);
            __builder.AddComponentParameter(761, UiText.La(), (object)0d);
            __builder.AddComponentParameter(762, UiText.LB(), (object)0.5);
            __builder.AddComponentParameter(763, UiText.Lb(), (object)0.01);
            __builder.AddComponentParameter(764, UiText.LC(), (object)EventCallback.Factory.Create<double>(this, SetMinP));
            __builder.CloseComponent();
            __builder.AddMarkupContent(765, UiText.cf());
            __builder.OpenComponent<SliderRow>(766);
            __builder.AddComponentParameter(767, UiText.cn(), (object)UiText.Lf());
            __builder.AddComponentParameter(768, UiText.kZ(), (object)UiText.LG());
            __builder.AddComponentParameter(769, UiText.LA(), (object)values.Item5);
            // The presence and frequency sliders are the only ones whose first number is negative.
            // Both take -2, 2 and 0.1.
            __builder.AddComponentParameter(770, UiText.La(), (object)-2d);
            __builder.AddComponentParameter(771, UiText.LB(), (object)2d);
            __builder.AddComponentParameter(772, UiText.Lb(), (object)0.1);
            __builder.AddComponentParameter(773, UiText.LC(), (object)EventCallback.Factory.Create<double>(this, SetPresencePenalty));
            __builder.CloseComponent();
            __builder.AddMarkupContent(774, UiText.cf());
            __builder.OpenComponent<SliderRow>(775);
            __builder.AddComponentParameter(776, UiText.cn(), (object)UiText.Lg());
            __builder.AddComponentParameter(777, UiText.kZ(), (object)UiText.LH());
            __builder.AddComponentParameter(778, UiText.LA(), (object)values.Item6);
            __builder.AddComponentParameter(779, UiText.La(), (object)-2d);
            __builder.AddComponentParameter(780, UiText.LB(), (object)2d);
            __builder.AddComponentParameter(781, UiText.Lb(), (object)0.1);
            __builder.AddComponentParameter(782, UiText.LC(), (object)EventCallback.Factory.Create<double>(this, SetFrequencyPenalty));
            __builder.CloseComponent();
            __builder.AddMarkupContent(783, UiText.cf());
            __builder.OpenComponent<SliderRow>(784);
            __builder.AddComponentParameter(785, UiText.cn(), (object)UiText.Lh());
            __builder.AddComponentParameter(786, UiText.kZ(), (object)UiText.LI());
            __builder.AddComponentParameter(787, UiText.LA(), (object)values.Item7);
            // The last slider starts at 1 rather than 0: it takes 1, 2 and 0.01 and reports to
            // SetRepetitionPenalty.
            __builder.AddComponentParameter(788, UiText.La(), (object)1d);
            __builder.AddComponentParameter(789, UiText.LB(), (object)2d);
            __builder.AddComponentParameter(790, UiText.Lb(), (object)0.01);
            __builder.AddComponentParameter(791, UiText.LC(), (object)EventCallback.Factory.Create<double>(this, SetRepetitionPenalty));
            __builder.CloseComponent();
            __builder.AddMarkupContent(792, UiText.cf());
            __builder.OpenElement(793, UiText.bR());
            __builder.AddAttribute(794, UiText.br(), UiText.Li());
            __builder.OpenElement(795, UiText.bR());
            __builder.AddAttribute(796, UiText.br(), UiText.LJ());
            __builder.AddMarkupContent(797, UiText.Lj());
            __builder.OpenElement(798, UiText.cV());
            __builder.AddAttribute(799, UiText.br(), UiText.LK());
            __builder.AddAttribute(800, UiText.bX(), UiText.Lk());
            __builder.AddAttribute(801, UiText.du(), UiText.LL());
            // A null Seed shows UiText.Bp(), and any value shows its ToString() text. Changes
            // reach OnSeedChanged as raw ChangeEventArgs rather than through a binder, so reading
            // the typed text is left to that method.
            __builder.AddAttribute(802, UiText.dL(), draftSampling.Seed?.ToString() ?? UiText.Bp());
            __builder.AddAttribute<ChangeEventArgs>(803, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, OnSeedChanged));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(804, UiText.Dd());
            __builder.AddMarkupContent(805, UiText.Ll());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(806, UiText.bz());
            __builder.OpenElement(807, UiText.bR());
            __builder.AddAttribute(808, UiText.br(), UiText.ez());
            __builder.AddAttribute(809, UiText.bX(), UiText.gd());
            __builder.OpenComponent<Icon>(810);
            __builder.AddComponentParameter(811, UiText.bY(), (object)UiText.Ch());
            __builder.AddComponentParameter(812, UiText.bZ(), (object)16);
            __builder.CloseComponent();
            __builder.AddMarkupContent(813, UiText.cf());
            __builder.OpenElement(814, UiText.bw());
            // IsGreedy(thinkingEnabled) chooses between two notes, taking the same flag that
            // Values and Summary receive.
            __builder.AddContent(815, draftSampling.IsGreedy(thinkingEnabled) ? UiText.Lm() : UiText.LM());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(816, UiText.bz());
            __builder.OpenElement(817, UiText.cU());
            __builder.AddAttribute(818, UiText.br(), UiText.LN());
            __builder.AddAttribute(819, UiText.bX(), UiText.Dr());
            __builder.OpenElement(820, UiText.cV());
            __builder.AddAttribute(821, UiText.cv(), UiText.cW());
            // The UiText.cw() attribute reflects isStreamingEnabled. Changes go to
            // SetStreamingEnabled as raw ChangeEventArgs, so that flag is read from this field and
            // not from draftSampling.
            __builder.AddAttribute(822, UiText.cw(), isStreamingEnabled);
            __builder.AddAttribute<ChangeEventArgs>(823, UiText.cX(), EventCallback.Factory.Create<ChangeEventArgs>(this, SetStreamingEnabled));
            __builder.CloseElement();
            __builder.AddMarkupContent(824, UiText.cf());
            __builder.AddMarkupContent(825, UiText.Ln());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(826, UiText.Cd());
            __builder.OpenElement(827, UiText.bR());
            __builder.AddAttribute(828, UiText.br(), UiText.kt());
            __builder.OpenElement(829, UiText.bt());
            __builder.AddAttribute(830, UiText.br(), UiText.gg());
            // DismissSettings runs from the first footer button and ApplySampling from the second,
            // which also shows UiText.kU().
            __builder.AddAttribute<MouseEventArgs>(831, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, DismissSettings));
            __builder.AddContent(832, UiText.ej());
            __builder.CloseElement();
            __builder.AddMarkupContent(833, UiText.bz());
            __builder.OpenElement(834, UiText.bt());
            __builder.AddAttribute(835, UiText.br(), UiText.et());
            __builder.AddAttribute<MouseEventArgs>(836, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ApplySampling));
            __builder.AddContent(837, UiText.kU());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The system prompt overlay uses the same backdrop and stop-propagation layout.
        // CancelPopup is on the backdrop, ClosePopup on the first button and SaveSystemPrompt on
        // the save button.
        if (isEditingSystemPrompt)
        {
            __builder.OpenElement(838, UiText.bR());
            __builder.AddAttribute(839, UiText.br(), UiText.km());
            __builder.AddAttribute<MouseEventArgs>(840, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, CancelPopup));
            __builder.OpenElement(841, UiText.bR());
            __builder.AddAttribute(842, UiText.br(), UiText.kN());
            WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 843, UiText.bV(), true);
            __builder.OpenElement(844, UiText.bR());
            __builder.AddAttribute(845, UiText.br(), UiText.kn());
            __builder.OpenElement(846, UiText.bR());
            __builder.AddMarkupContent(847, UiText.LO());
            __builder.OpenElement(848, UiText.dF());
            __builder.AddContent(849, UiText.Lo());
            __builder.AddContent(850, activeConversation == null ? UiText.kp() : UiText.kP());
            __builder.AddContent(851, UiText.LP());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(852, UiText.Cd());
            __builder.OpenElement(853, UiText.bR());
            __builder.AddAttribute(854, UiText.br(), UiText.kq());
            __builder.OpenElement(855, UiText.dI());
            __builder.AddAttribute(856, UiText.br(), UiText.cV());
            __builder.AddAttribute(857, UiText.dJ(), UiText.Lp());
            __builder.AddAttribute(858, UiText.bX(), UiText.kr());
            // The UiText.du() value shows Cfg.Value.SystemPrompt unless it is null, empty or only
            // whitespace, in which case UiText.LQ() is used.
            __builder.AddAttribute(859, UiText.du(), string.IsNullOrWhiteSpace(Cfg.Value.SystemPrompt) ? UiText.LQ() : Cfg.Value.SystemPrompt);
            // The text area is bound to headerTitle through SetHeaderTitle on UiText.cX(). This
            // binding writes headerTitle, not activeConversation.SystemPrompt.
            __builder.AddAttribute(860, UiText.dL(), BindConverter.FormatValue(headerTitle));
            __builder.AddAttribute<ChangeEventArgs>(861, UiText.cX(), EventCallback.Factory.CreateBinder(this, new Action<string>(SetHeaderTitle), headerTitle));
            __builder.SetUpdatesAttributeName(UiText.dL());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(862, UiText.Cd());
            __builder.OpenElement(863, UiText.bR());
            __builder.AddAttribute(864, UiText.br(), UiText.kt());
            __builder.OpenElement(865, UiText.bt());
            __builder.AddAttribute(866, UiText.br(), UiText.gg());
            __builder.AddAttribute<MouseEventArgs>(867, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, ClosePopup));
            __builder.AddContent(868, UiText.ej());
            __builder.CloseElement();
            __builder.AddMarkupContent(869, UiText.bz());
            __builder.OpenElement(870, UiText.bt());
            __builder.AddAttribute(871, UiText.br(), UiText.et());
            __builder.AddAttribute<MouseEventArgs>(872, UiText.bV(), EventCallback.Factory.Create<MouseEventArgs>(this, SaveSystemPrompt));
            __builder.AddContent(873, UiText.kU());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
