namespace Syrinix.Services
{
    /// <summary>A pop-up notification.</summary>
    public sealed record Toast(Guid Id, string Text, string Kind);

    /// <summary>What the window is showing.</summary>
    public sealed class UiState
    {
        /// <summary>
        /// Timer callbacks from Notify change this list off the UI thread, so every add and remove
        /// locks it.
        /// </summary>
        readonly List<Toast> toasts = [];

        public AppPage Page { get; private set; } = AppPage.Model;
        public bool LicenseOpen { get; private set; }
        /// <summary>Why the license sheet was opened, or null.</summary>
        public string? LicenseReason { get; private set; }
        public bool SetupOpen { get; set; }
        /// <summary>Whether the dark theme is active.</summary>
        public bool DarkActive { get; set; }
        /// <summary>
        /// This returns the live list, not a copy.
        /// </summary>
        public List<Toast> Toasts => toasts;

        public event Action? Changed;
        public event Action<string>? Shortcut;

        /// <summary>Switch the page and notify listeners.</summary>
        public void Go(AppPage p) { Page = p; Changed?.Invoke(); }
        /// <summary>
        /// Each open replaces the reason. Opening without one clears it.
        /// </summary>
        public void OpenLicense(string? reason = null) { LicenseOpen = true; LicenseReason = reason; Changed?.Invoke(); }
        public void CloseLicense() { LicenseOpen = false; LicenseReason = null; Changed?.Invoke(); }

        /// <summary>Raised when something asks for a pack to be downloaded.</summary>
        public event Action<ModelPack>? DownloadRequested;
        /// <summary>
        /// With no listener attached, the request is dropped.
        /// </summary>
        public void StartDownload(ModelPack p) => DownloadRequested?.Invoke(p);

        /// <summary>Whether the support sheet is open.</summary>
        public bool SupportOpen { get; private set; }
        /// <summary>Open the support sheet, closing the license sheet.</summary>
        public void OpenSupport() { LicenseOpen = false; SupportOpen = true; Changed?.Invoke(); }
        /// <summary>
        /// Closing the support sheet does not reopen the license sheet.
        /// </summary>
        public void CloseSupport() { SupportOpen = false; Changed?.Invoke(); }

        /// <summary>Queue a pop-up and schedule its removal.</summary>
        public void Notify(string text, string kind = "info", int ms = 4200)
        {
            var toast = new Toast(Guid.NewGuid(), text, kind);
            lock (toasts) toasts.Add(toast);
            Changed?.Invoke();
            // The removal runs on the thread pool after ms milliseconds, so Changed can fire off
            // the UI thread. Records compare by value, but the fresh Guid makes each toast unique,
            // so only this one is removed.
            Task.Delay(ms).ContinueWith(_ =>
            {
                lock (toasts) toasts.Remove(toast);
                Changed?.Invoke();
            });
        }

        public void RaiseShortcut(string key) => Shortcut?.Invoke(key);

        /// <summary>The shortcut that puts the cursor in the chat box; Main switches to Chat for it first.</summary>
        public const string FocusInput = "p";

        /// <summary>Toast kind of a failure, as the error notices pass it.</summary>
        public string Bad => Assets.UiText.cD();
        /// <summary>Toast kind of a warning.</summary>
        public string Warn => "warn";

        /// <summary>Raised when a saved conversation should be shown.</summary>
        public event Action<string>? ConversationRequested;

        /// <summary>Switch to the chat page and open a saved conversation.</summary>
        public void OpenConversation(string id)
        {
            // The page is set before the event so handlers already see the chat page. Changed is
            // raised last.
            Page = AppPage.Chat;
            ConversationRequested?.Invoke(id);
            Changed?.Invoke();
        }

        /// <summary>Notify listeners so the current page re-renders.</summary>
        public void Refresh() => Changed?.Invoke();
    }
}
