/*
 * Reads GPU memory, clock, power, temperature and identifier data from a native library that is
 * loaded at run time and bound through Cdecl function-pointer delegates. The Available property
 * loads and binds the library once, under a lock. FindHandle and GetGpuInfo both call it first and
 * do nothing when it is false. FindHandle turns a device name, or else index 0, into an opaque
 * handle. GetGpuInfo queries that handle and packs the readings into a GpuInfo, caching each
 * handle's identifier text and one shared driver version string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Syrinix.Services;

namespace Copilot;

internal static class NativeGpuMonitor
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NameLookupDelegate([MarshalAs(UnmanagedType.LPStr)] string p0, out IntPtr p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int HandleLookupDelegate(uint p0, out IntPtr p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitDelegate();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ExtendedInfoDelegate(IntPtr p0, ref ExtendedInfo p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int MemoryInfoDelegate(IntPtr p0, out MemoryInfo p1);

    /// <summary>
    /// Filled by the unversioned memory query through an out parameter, so its field order has to
    /// match the native struct's sequential layout.
    /// </summary>
    private struct MemoryInfo
    {
        public ulong MemoryTotal;
        public ulong MemoryFree;
        public ulong MemoryUsed;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DeviceInfoDelegate(IntPtr p0, out DeviceInfo p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int IndexedValueDelegate(IntPtr p0, int p1, out uint p2);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ScalarValueDelegate(IntPtr p0, out uint p1);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int IndexedUintDelegate(IntPtr p0, int p1, out uint p2);

    /// <summary>
    /// Filled by the device-info query; GetGpuInfo reads only Temperature from it.
    /// </summary>
    private struct DeviceInfo
    {
        public uint Temperature;
        public uint FanSpeed;
    }

    /// <summary>
    /// Both buffer delegates take a caller-owned byte array and its length; ReadText supplies a
    /// 96-byte array through them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int NameBufferDelegate(IntPtr p0, byte[] p1, uint p2);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FillBufferDelegate(byte[] p0, uint p1);


    /// <summary>
    /// The caller sets Version before the call and the struct goes by ref, so the native side
    /// receives Version as input and fills the remaining fields.
    /// </summary>
    private struct ExtendedInfo
    {
        public uint Version;
        public ulong VramTotal;
        public ulong VramFree;
        public ulong Extra1;
        public ulong VramUsed;
    }

    /// <summary>
    /// syncRoot guards the probe in Available, probed makes the load run at most once even when it
    /// fails, and available keeps the result.
    /// </summary>
    private static readonly object syncRoot = new object();
    private static bool probed, available;
    private static IntPtr library = IntPtr.Zero;
    private static NameLookupDelegate? getHandleByName;
    private static HandleLookupDelegate? getHandleByIndex;
    private static MemoryInfoDelegate? getMemoryInfo;
    private static ExtendedInfoDelegate? getMemoryInfoV2;

    /// <summary>
    /// Combines 1 shifted to bit 25 with 0x28 (40), giving 33554472; 40 equals the size of
    /// ExtendedInfo, a uint padded to 8 bytes plus four 8-byte fields.
    /// </summary>
    private const uint MemoryInfoV2Version = (1u << 25) | 0x28u;
    private static DeviceInfoDelegate? getDeviceInfo;
    private static IndexedValueDelegate? getClock;
    private static ScalarValueDelegate? getPower;
    private static ScalarValueDelegate? getTemperature;
    private static IndexedUintDelegate? getIndexedValue;

    private static NameBufferDelegate? getUuid;
    private static FillBufferDelegate? getDriverVersion;
    /// <summary>
    /// Keyed by device handle and locked on itself in GetGpuInfo; nothing removes entries.
    /// driverVersion starts as the value ReadText returns on failure and is re-read while its
    /// length is zero.
    /// </summary>
    private static readonly Dictionary<IntPtr, string> uuidCache = new();
    private static string driverVersion = Assets.UiText.Bp();

    /// <summary>
    /// Returns null rather than throwing when the export is absent, so optional queries can be
    /// null-checked later; library must already be loaded.
    /// </summary>
    private static T? LoadExport<T>(string name) where T : Delegate
    {
        if (!NativeLibrary.TryGetExport(library, name, out var ptr)) return null;
        return Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    public static bool Available
    {
        get
        {
            lock (syncRoot)
            {
                // Later calls return the cached answer without retrying, even after a failed load.
                if (probed) return available;
                probed = true;
                try
                {
                    // Tries the bare file name through the default search first, then the same
                    // file under a folder built from the Program Files path.
                    if (!NativeLibrary.TryLoad(Assets.UiText.ahs(), out library) &&
                        !NativeLibrary.TryLoad(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                Assets.UiText.ahT(), Assets.UiText.aht(), Assets.UiText.ahs()), out library))
                        return available = false;

                    // Each export is bound on its own, so a missing optional one just stays null.
                    var init = LoadExport<InitDelegate>(Assets.UiText.ahU());
                    getHandleByName = LoadExport<NameLookupDelegate>(Assets.UiText.ahu());
                    getHandleByIndex = LoadExport<HandleLookupDelegate>(Assets.UiText.ahV());
                    getMemoryInfo = LoadExport<MemoryInfoDelegate>(Assets.UiText.ahv());
                    getMemoryInfoV2 = LoadExport<ExtendedInfoDelegate>(Assets.UiText.ahW());
                    getDeviceInfo = LoadExport<DeviceInfoDelegate>(Assets.UiText.ahw());
                    getClock = LoadExport<IndexedValueDelegate>(Assets.UiText.ahX());
                    getPower = LoadExport<ScalarValueDelegate>(Assets.UiText.ahx());
                    getTemperature = LoadExport<ScalarValueDelegate>(Assets.UiText.ahY());
                    getIndexedValue = LoadExport<IndexedUintDelegate>(Assets.UiText.ahy());
                    getUuid = LoadExport<NameBufferDelegate>(Assets.UiText.ahZ());
                    getDriverVersion = LoadExport<FillBufferDelegate>(Assets.UiText.ahz());
                    // Requires init to exist and return 0, plus the index lookup, memory,
                    // device-info and clock queries; the other exports are optional.
                    // Short-circuiting skips calling init when its export is missing.
                    available = init != null && init() == 0 && getHandleByIndex != null
                        && getMemoryInfo != null && getDeviceInfo != null && getClock != null;
                }
                catch { available = false; }
                return available;
            }
        }
    }

    /// <summary>
    /// Decodes ASCII up to the first zero byte, or all 96 bytes when none is found; for example
    /// 'A','B',0 gives "AB". A nonzero status from get returns the fallback text instead.
    /// </summary>
    private static string ReadText(Func<byte[], int> get)
    {
        var buf = new byte[96];
        if (get(buf) != 0) return Assets.UiText.Bp();
        int len = Array.IndexOf(buf, (byte)0);
        return System.Text.Encoding.ASCII.GetString(buf, 0, len < 0 ? buf.Length : len);
    }

    public static IntPtr FindHandle(string target)
    {
        if (!Available) return IntPtr.Zero;
        IntPtr dev;
        // A non-empty target is tried by name when that export exists; otherwise, or when that
        // lookup fails, index 0 is used, and IntPtr.Zero means no device.
        if (!string.IsNullOrEmpty(target) && getHandleByName != null && getHandleByName(target, out dev) == 0) return dev;
        return getHandleByIndex!(0, out dev) == 0 ? dev : IntPtr.Zero;
    }

    public static Syrinix.Services.GpuInfo? GetGpuInfo(IntPtr dev)
    {
        if (dev == IntPtr.Zero || !Available) return null;
        try
        {
            ulong used, total;
            // Fall back to the legacy layout if the versioned query is refused.
            var m2 = new ExtendedInfo { Version = MemoryInfoV2Version };
            // The fallback is also taken when the versioned export was not found.
            if (getMemoryInfoV2 != null && getMemoryInfoV2(dev, ref m2) == 0)
            { used = m2.VramUsed; total = m2.VramTotal; }
            else
            {
                if (getMemoryInfo!(dev, out var m) != 0) return null;
                used = m.MemoryUsed; total = m.MemoryTotal;
            }
            // Device info and clock are required and any nonzero status returns null; the four
            // optional reads discard their status and keep 0 when their export is missing.
            if (getDeviceInfo!(dev, out var util) != 0) return null;
            if (getClock!(dev, 0, out uint clock) != 0) return null;
            uint power = 0, temp = 0, gpuFan = 0, hotTemp = 0;
            _ = getPower?.Invoke(dev, out power);
            _ = getTemperature?.Invoke(dev, out temp);
            _ = getIndexedValue?.Invoke(dev, 1, out gpuFan);
            _ = getIndexedValue?.Invoke(dev, 2, out hotTemp);

            string uuid;
            lock (uuidCache)
            {
                // The identifier is cached per handle even when its read fails, so a failure is
                // not retried for that handle; ?? -1 turns a missing export into a failing status
                // for ReadText.
                if (!uuidCache.TryGetValue(dev, out uuid!)) uuidCache[dev] = uuid = ReadText(b => getUuid?.Invoke(dev, b, (uint)b.Length) ?? -1);
                if (driverVersion.Length == 0) driverVersion = ReadText(b => getDriverVersion?.Invoke(b, (uint)b.Length) ?? -1);
            }
            // Byte counts are divided by 2^30, so 8589934592 becomes 8.0; power and temperature
            // are divided by 1000, so 150000 becomes 150.0. Any exception raised in the try block
            // yields null.
            return new GpuInfo(uuid, driverVersion, used / 1.073741824e9, total / 1.073741824e9, (int)clock,
                power / 1000.0, temp / 1000.0, (int)util.Temperature, (int)gpuFan, (int)hotTemp);
        }
        catch { return null; }
    }
}
