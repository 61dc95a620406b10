using System.IO;
using System.Text.Json;

namespace Syrinix.Services
{
    /// <summary>Persisted app settings, saved as JSON in the data folder.</summary>
    public sealed class SettingsService
    {
        static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        public AppSettings Value { get; private set; }
        public event Action? Changed;

        readonly string file = Path.Combine(AppPaths.DataDir, Assets.UiText.SettingsFile());

        public SettingsService()
        {
            // Load returns null for a missing, unreadable or malformed file, so each of these
            // cases starts from defaults.
            Value = Load() ?? new AppSettings();
            // A blank key is replaced so the app always has one.
            if (string.IsNullOrWhiteSpace(Value.ApiKey)) Value.ApiKey = AppSettings.NewApiKey();
            // One-time migration to the bigger output budget.
            if (Value.SettingsVersion < 2)
            {
                // Only budgets at or below 8192 are raised. For example, 4096 becomes 32768 and
                // 16000 is kept.
                if (Value.MaxTokens <= 8192) Value.MaxTokens = 32768;
                if (Value.ReasoningEffort == Assets.UiText.LegacyReasoningEffort()) Value.ReasoningEffort = Assets.UiText.FallbackReasoningEffort();
                // Each step bumps the version and saves, so it never runs again on later starts.
                // The steps run in order, so a file from version 1 passes through every one.
                Value.SettingsVersion = 2;
                Save();
            }
            // One-time migration to multi-model: an existing install keeps the model it already had.
            if (Value.SettingsVersion < 3)
            {
                if (Value.FirstRunDone && Value.ActiveModel.Length == 0)
                    Value.ActiveModel = Assets.UiText.OriginalModelId(); // the model they already had
                // TryAdd keeps any size already remembered for that model.
                if (Value.FirstRunDone) Value.ContextSizes.TryAdd(Assets.UiText.OriginalModelId(), Value.ContextSize);
                Value.SettingsVersion = 3;
                Save();
            }
            // Startup no longer auto-loads a model; the active one is remembered as the startup model.
            if (Value.SettingsVersion < 4)
            {
                Value.AutoLoadModel = false;
                // This relies on step 3 having already filled ActiveModel for existing installs.
                Value.StartupModel = Value.ActiveModel;
                Value.SettingsVersion = 4;
                Save();
            }
            // The developer model folder becomes the user's model folder.
            if (Value.SettingsVersion < 5)
            {
                if (string.IsNullOrWhiteSpace(Value.ModelsDir) && !string.IsNullOrWhiteSpace(Value.DevModelsDir))
                    Value.ModelsDir = Value.DevModelsDir;
                // The old field is cleared even when ModelsDir was already set, so the user's own
                // folder wins.
                Value.DevModelsDir = null;
                Value.SettingsVersion = 5;
                Save();
            }
            // A retired model hands its context size and its selection over to its replacement.
            if (Value.SettingsVersion < 6)
            {
                // The size moves only if the replacement offers it, and never overwrites a size
                // already chosen for the replacement. The old entry is dropped either way.
                if (Value.ContextSizes.TryGetValue(Assets.UiText.OriginalModelId(), out var oldContext) && ModelCatalog.Get(Assets.UiText.ReplacementModelId()).Contexts.Contains(oldContext))
                    Value.ContextSizes.TryAdd(Assets.UiText.ReplacementModelId(), oldContext);
                Value.ContextSizes.Remove(Assets.UiText.OriginalModelId());
                if (Value.StartupModel == Assets.UiText.OriginalModelId()) Value.StartupModel = Assets.UiText.ReplacementModelId();
                if (Value.ActiveModel == Assets.UiText.OriginalModelId()) Value.ActiveModel = Assets.UiText.ReplacementModelId();
                Value.SettingsVersion = 6;
                Save();
            }
            // This step does for the other retired model what step 6 does.
            if (Value.SettingsVersion < 7)
            {
                if (Value.ContextSizes.TryGetValue(Assets.UiText.RetiredModelId(), out var retiredContext) && ModelCatalog.Get(Assets.UiText.ReplacementModelId()).Contexts.Contains(retiredContext))
                    Value.ContextSizes.TryAdd(Assets.UiText.ReplacementModelId(), retiredContext);
                Value.ContextSizes.Remove(Assets.UiText.RetiredModelId());
                if (Value.StartupModel == Assets.UiText.RetiredModelId()) Value.StartupModel = Assets.UiText.ReplacementModelId();
                if (Value.ActiveModel == Assets.UiText.RetiredModelId()) Value.ActiveModel = Assets.UiText.ReplacementModelId();
                Value.SettingsVersion = 7;
                Save();
            }
            // A selection that is no longer in the catalogue falls back to the first model.
            if (!ModelCatalog.Exists(Value.ActiveModel) && Value.ActiveModel.Length > 0) Value.ActiveModel = ModelCatalog.All[0].Id;
            // An empty selection means none and is left empty. These fallbacks are not saved here.
            if (!ModelCatalog.Exists(Value.StartupModel) && Value.StartupModel.Length > 0) Value.StartupModel = ModelCatalog.All[0].Id;
        }

        AppSettings? Load()
        {
            // Any read or parse error counts as no file.
            try { return File.Exists(file) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file)) : null; }
            catch { return null; }
        }

        /// <summary>Context window used for a model: its own remembered choice if it is one of
        /// its offered sizes, otherwise the model's default.</summary>
        public int ContextFor(ModelInfo m) =>
            Value.ContextSizes.TryGetValue(m.Id, out var ctx) && m.Contexts.Contains(ctx) ? ctx : m.DefaultContext;

        /// <summary>Folder models are downloaded into: the user's own choice, else the default.</summary>
        public string ModelFolder =>
            !string.IsNullOrEmpty(Value.ModelsDir) ? Value.ModelsDir! : AppPaths.DefaultModelsDir;

        /// <summary>Whether the user picked the folder themselves rather than using the default.</summary>
        public bool CustomModelFolder => Value.ModelsDir is { Length: > 0 };

        public void SetModelFolder(string dir)
        {
            // No folder, or the default folder again, stores nothing, so the default keeps applying.
            Value.ModelsDir = string.IsNullOrWhiteSpace(dir) || AppPaths.SameDir(dir, AppPaths.DefaultModelsDir)
                ? null : AppPaths.Normalize(dir);
            Save();
        }

        public void SetContext(ModelInfo m, int ctx)
        {
            // Any size is stored, but ContextFor ignores one the model does not offer and uses its
            // default.
            Value.ContextSizes[m.Id] = ctx;
            Save();
        }

        public void Save()
        {
            try { AppPaths.WriteAtomic(file, JsonSerializer.Serialize(Value, Json)); }
            catch { /* a disk error must not crash the app */ }
            // Listeners are told even when the write failed.
            Changed?.Invoke();
        }
    }
}
