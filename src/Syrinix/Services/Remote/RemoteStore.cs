using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Copilot;
namespace Syrinix.Services.Remote;

/// <summary>A device paired with this host; if allowed, it may also drive the computer.</summary>
public sealed class RemoteDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Secret { get; set; } = "";      // protected
    public DateTime Paired { get; set; } = DateTime.Now;
    public DateTime? LastSeen { get; set; }
    public string? LastVia { get; set; }
    public bool Code { get; set; }                // may this device drive the computer (Code), not just chat?
}

/// <summary>
/// Where the remote capability's long-lived state lives: the host's identity key, the paired devices
/// and the single pairing slot.
/// </summary>
public sealed class RemoteStore
{
    readonly string _path = Path.Combine(AppPaths.DataDir, "remote.json");
    readonly object _lk = new();
    /// <summary>
    /// This entropy is bound into every protected value, so changing it leaves the stored identity
    /// and secrets unreadable.
    /// </summary>
    static readonly byte[] Entropy = "5090AI.Remote.v1"u8.ToArray();
    static readonly JsonSerializerOptions Jo = new() { WriteIndented = true };

    StoreData _f;
    ECDsa? _id;

    public RemoteStore()
    {
        // A missing or unreadable file starts from an empty state, which the next Save overwrites.
        try { _f = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(_path)) ?? new(); }
        catch { _f = new(); }
    }

    public event Action? Changed;

    string Protect(byte[] b) => Convert.ToBase64String(OperatingSystem.IsWindows() ? ProtectedData.Protect(b, Entropy, DataProtectionScope.CurrentUser) : b);
    byte[] Unprotect(string s) => OperatingSystem.IsWindows() ? ProtectedData.Unprotect(Convert.FromBase64String(s), Entropy, DataProtectionScope.CurrentUser) : Convert.FromBase64String(s);

    void Save()
    {
        try { AppPaths.WriteAtomic(_path, JsonSerializer.Serialize(_f, Jo)); }
        catch { /* locked for write → next save tries again; identity already lives in memory */ }
    }

    // ── host identity ──

    /// <summary>The host's P-256 keypair. First use creates and persists it; afterwards it is loaded with
    /// ImportPkcs8PrivateKey and handed out as-is.</summary>
    public ECDsa Identity
    {
        get
        {
            lock (_lk)
            {
                // The key is created or loaded once, then the same instance goes to every caller.
                if (_id != null) return _id;
                var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                try
                {
                    // A stored key that fails to decrypt or import is replaced by a fresh one,
                    // which is saved, so HostId changes.
                    if (_f.Identity.Length > 0) { k.ImportPkcs8PrivateKey(Unprotect(_f.Identity), out _); return _id = k; }
                }
                catch { k = ECDsa.Create(ECCurve.NamedCurves.nistP256); }
                _f.Identity = Protect(k.ExportPkcs8PrivateKey());
                Save();
                return _id = k;
            }
        }
    }

    /// <summary>Short, stable fingerprint of the identity — first 128 bits of SHA-256 of the SPKI,
    /// encoded in base 32.</summary>
    public string HostId
    {
        get
        {
            var cut = SHA256.HashData(Identity.ExportSubjectPublicKeyInfo()).AsSpan(0, 16);
            return Base32.Encode(cut);
        }
    }

    // ── devices ──

    public IReadOnlyList<RemoteDevice> Devices { get { lock (_lk) return _f.Devices.ToList(); } }

    public byte[]? DeviceSecret(string id)
    {
        lock (_lk)
        {
            var d = _f.Devices.FirstOrDefault(x => x.Id == id);
            if (d == null) return null;
            // Null covers both an unknown id and a secret that no longer decrypts, for example
            // under another user account.
            try { return Unprotect(d.Secret); } catch { return null; }
        }
    }

    /// <summary>
    /// This returns the stored record itself, so callers see later changes to it.
    /// </summary>
    public RemoteDevice? Device(string id) { lock (_lk) return _f.Devices.FirstOrDefault(x => x.Id == id); }

    /// <summary>Pair: mint a fresh 32-byte secret, store its device record, hand it back once for the QR.</summary>
    public (RemoteDevice dev, byte[] secret) AddDevice(string name, string platform)
    {
        // The raw secret leaves the store only here; only its protected form is kept.
        var secret = RandomNumberGenerator.GetBytes(32);
        var dev = new RemoteDevice
        {
            Id = Base64Url.Encode(RandomNumberGenerator.GetBytes(12)),   // 96-bit random id
            Name = Clean(name, 60) is { Length: > 0 } n ? n : "this phone",
            Platform = Clean(platform, 20),
            Secret = Protect(secret),
            LastSeen = DateTime.Now,
        };
        lock (_lk) { _f.Devices.Add(dev); Save(); }
        // Changed is raised outside the lock, so handlers can call back into the store without
        // holding _lk.
        Changed?.Invoke();
        return (dev, secret);
    }

    public bool RemoveDevice(string id)
    {
        bool r;
        lock (_lk) { r = _f.Devices.RemoveAll(x => x.Id == id) > 0; if (r) Save(); }
        if (r) Changed?.Invoke();
        return r;
    }

    public void Rename(string id, string name)
    {
        lock (_lk)
        {
            var d = _f.Devices.FirstOrDefault(x => x.Id == id);
            // A name that cleans down to empty leaves the current name unchanged.
            if (d == null || Clean(name, 60) is not { Length: > 0 } n) return;
            d.Name = n; Save();
        }
        Changed?.Invoke();
    }

    public void SetCode(string id, bool on)
    {
        lock (_lk)
        {
            var d = _f.Devices.FirstOrDefault(x => x.Id == id);
            if (d == null) return;
            d.Code = on; Save();
        }
        Changed?.Invoke();
    }

    public bool CodeAllowed(string id)
    {
        if (id == null) return false;
        lock (_lk) return _f.Devices.FirstOrDefault(x => x.Id == id)?.Code ?? false;
    }

    public void Seen(string id, string via)
    {
        lock (_lk)
        {
            var d = _f.Devices.FirstOrDefault(x => x.Id == id);
            if (d == null) return;
            d.LastSeen = DateTime.Now; d.LastVia = via; Save();
        }
        Changed?.Invoke();
    }

    // ── pairing (one slot; minted on demand, dies on use or expiry) ──

    public static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(10);

    public sealed record Pairing(string Id, byte[] Secret, DateTime Expires)
    {
        public bool Used { get; set; }
        /// <summary>
        /// Expiry uses UtcNow on both sides, so local time-zone changes don't move it.
        /// </summary>
        public bool Valid => !Used && DateTime.UtcNow < Expires;
    }

    Pairing? _pairing;

    public Pairing NewPairing()
    {
        // A new pairing replaces any earlier one, since only one slot exists.
        lock (_lk) _pairing = new Pairing(Base64Url.Encode(RandomNumberGenerator.GetBytes(8)), RandomNumberGenerator.GetBytes(32), DateTime.UtcNow + PairingLifetime);
        Changed?.Invoke();
        return _pairing;
    }

    public Pairing? CurrentPairing { get { lock (_lk) return _pairing is { Valid: true } ? _pairing : null; } }

    public void CancelPairing() { lock (_lk) _pairing = null; Changed?.Invoke(); }

    public byte[]? TakePairing(string id)
    {
        lock (_lk)
        {
            var p = _pairing;
            if (p == null || !p.Valid) return null;
            // The constant-time compare keeps response timing from showing how much of the id
            // matched.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(p.Id), Encoding.UTF8.GetBytes(id))) return null;
            // Marking Used makes the slot single-use; further takes return null until NewPairing.
            p.Used = true;
            return p.Secret;
        }
    }

    static string Clean(string? s, int max)
    {
        // Control characters are dropped before trimming. The result is then cut to max, so 75
        // chars with max 60 keeps the first 60.
        s = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return s.Length > max ? s[..max] : s;
    }
}
