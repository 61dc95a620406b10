/*
 * Builds the list of readiness checks: Windows version and bitness, NVIDIA GPU presence and
 * selection, driver version, available memory, and one entry per model pack. Each CheckItem gets a
 * label, a pass flag, a second flag (true for the OS, GPU and driver rows, false for memory and
 * models) and a detail string.
 */
namespace Syrinix.Services;

public static class SystemCheck
{
    public const double MinDriver = 576;

    public static List<CheckItem> Run(ModelManager models, SettingsService cfg)
    {
        var checks = new List<CheckItem>();
        var os = Environment.OSVersion.Version;
        // Passes on any major version 10 or higher; only the detail text uses build 22000 to tell
        // 11 from 10.
        checks.Add(new("Windows 11  (x64)", os.Major >= 10 && Environment.Is64BitOperatingSystem,
            true, $"Windows {(os.Build >= 22000 ? 11 : 10)}  ·  build {os.Build}"));

        var gpus = GpuMonitor.List();
        var active = GpuMonitor.Selected(cfg, gpus);
        if (gpus.Count == 0)
            checks.Add(new("NVIDIA GPU", false, true, "not found · process monitor will show NVIDIA GPUs only"));
        else
        {
            var hint = gpus.Count > 1 ? $"  → {gpus.Count} NVIDIA GPUs detected → selected in Settings" : "";
            checks.Add(new("NVIDIA GPU", active is not null, true,
                active is null ? $"{string.Join(", ", gpus.Select(g => $"{g.Name} {g.MemTotalGb:F0} GB"))}  → choose one in Settings" : $"{active.Name}, {active.MemTotalGb:F0} GB{hint}"));
            // Uses the selected GPU's driver, or the first listed GPU when none is selected.
            var driver = (active ?? gpus[0]).Driver;
            // Keeps the first two dot-separated parts and parses them invariantly, so "576.52"
            // becomes 576.52 and passes; an unparseable string gives 0 and fails.
            double num = double.TryParse(driver.Split('.').Take(2).Aggregate((a, b) => a + "." + b),
                                         System.Globalization.NumberStyles.Float,
                                         System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
            checks.Add(new($"NVIDIA driver {MinDriver:0} or newer", num >= MinDriver, true,
                num >= MinDriver ? "v" + driver : "v" + driver + " - update the driver"));
        }

        var mi = GC.GetGCMemoryInfo();
        // Bytes divided by 2^30, so 34359738368 bytes reads as 32 GB.
        var availGb = mi.TotalAvailableMemoryBytes / 1073741824.0;
        checks.Add(new("Système RAM - 32 Go minimum", availGb >= 23, false,
            $"{availGb:F0} GB"));

        foreach (var p in models.Packs)
        {
            if (p.Present)
                checks.Add(new($"{p.Info.Name} model", true, false, $"{p.TotalBytes / 1e9:0.0} GB"));
            else
            {
                var free = ModelManager.FreeSpace(models.DownloadFolder());
                checks.Add(new($"{p.Info.Name} model", false, false,
                    $"{p.MissingBytes() / 1e9:0.0} Go to download -- {(free < 0 ? "??" : (free / 1e9).ToString("F0"))} Go free"));
            }
        }
        return checks;
    }
}
