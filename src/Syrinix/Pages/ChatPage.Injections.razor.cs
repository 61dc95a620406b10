/*
 * Lets Blazor inject the chat page's four services through properties that store each instance in
 * a private field.
 */
using System;
using Syrinix.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Syrinix.Pages;

public partial class ChatPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor assigns injected properties before any lifecycle method runs, so these fields are set
    /// by the time initialization code reads them.
    /// </summary>
    [Inject] private ChatStore Store { get => chatStore; set => chatStore = value; }
    [Inject] private ModelManager Models { get => modelManager; set => modelManager = value; }
    [Inject] private EngineClient Client { get => engineClient; set => engineClient = value; }
    [Inject] private EngineHost Engine { get => engineHost; set => engineHost = value; }
}
