/*
 * Wraps user32 and dwmapi calls so the helper can work on another application's window. It finds
 * the foreground root window and describes it by class, title and process. It also injects
 * keystrokes with SendInput, locates the caret or cursor and its monitor's work area, takes a PNG
 * of a window, and saves, reads, writes and restores the clipboard. Keystroke methods build
 * InputRecord arrays through CreateKeyInput and hand them to SendInputs. Each clipboard operation
 * is passed to RunWithTimeoutAsync with a timeout in milliseconds and a fallback value, and inside
 * it RetryClipboard repeats calls that throw COM or external exceptions. The wait methods poll
 * with Task.Delay, while RetryClipboard sleeps on the calling thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
namespace Copilot
{
  internal static partial class WindowNative
  {
    /// <summary>
    /// Virtual-key codes for Shift, Control, Alt and the two Windows keys; IsAnyModifierDown checks
    /// the same five values as literals.
    /// </summary>
    private const int ShiftKey = 16;

    private const int ControlKey = 17;

    private const int AltKey = 18;

    private const int LeftWindowsKey = 91;

    private const int RightWindowsKey = 92;

    private const uint KeyEventKeyUp = 2u;

    /// <summary>
    /// GetAncestor flag for the direct parent; GetRootOwner passes 3 (root owner) and
    /// GetForegroundRootWindow passes 2 (root) instead.
    /// </summary>
    public const uint GetAncestorParent = 1u;

    /// <summary>
    /// Flags for MouseInputData.Flags that release the left and right buttons.
    /// </summary>
    public const uint MouseEventLeftUp = 4u;

    public const uint MouseEventRightUp = 16u;

    /// <summary>
    /// Same field order as the Win32 RECT; for Left 100 and Right 340, Width is 240.
    /// </summary>
    public struct NativeRect
    {
      public int Left;

      public int Top;

      public int Right;

      public int Bottom;

      public int Width => Right - Left;

      public int Height => Bottom - Top;
    }

    /// <summary>
    /// Mirrors GUITHREADINFO; StructSize must hold the marshalled size before GetGUIThreadInfo is
    /// called, as GetCaretScreenPosition does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
      public int StructSize;

      public int Flags;

      public nint ActiveWindow;

      public nint FocusWindow;

      public nint CaptureWindow;

      public nint MenuOwnerWindow;

      public nint MoveSizeWindow;

      public nint CaretWindow;

      /// <summary>
      /// In client coordinates of CaretWindow, which is why GetCaretScreenPosition converts it with
      /// ClientToScreen.
      /// </summary>
      public NativeRect CaretRect;
    }

    public struct NativePoint
    {
      public int X;

      public int Y;
    }

    /// <summary>
    /// Mirrors MONITORINFO; StructSize must be set before GetMonitorInfo, and WorkAreaRect is the
    /// monitor area minus taskbars and docked bars.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
      public int StructSize;

      public NativeRect MonitorRect;

      public NativeRect WorkAreaRect;

      public int Flags;
    }

    /// <summary>
    /// Mirrors INPUT: Type selects which union member SendInput reads, and CreateKeyInput sets 1
    /// for keyboard.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InputRecord
    {
      public int Type;

      public InputUnion Union;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInputData
    {
      public ushort VirtualKey;

      public ushort ScanCode;

      public uint Flags;

      public uint Time;

      public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputData
    {
      public int Dx;

      public int Dy;

      public uint MouseData;

      public uint Flags;

      public uint Time;

      public IntPtr ExtraInfo;
    }

    /// <summary>
    /// Both members start at offset 0, so the struct takes the size of the larger one; SendInputs
    /// passes the resulting record size to SendInput.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
      [FieldOffset(0)]
      public KeyboardInputData KeyboardInput;

      [FieldOffset(0)]
      public MouseInputData MouseInput;
    }

    /// <summary>
    /// The per-monitor v2 DPI awareness context; CaptureWindowPng switches to it so window bounds
    /// and the screen copy use physical pixels.
    /// </summary>
    private static readonly IntPtr PerMonitorAwareV2Context = new IntPtr(-4L);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder buffer, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder buffer, int maxCount);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint inputCount, InputRecord[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr hWnd, ref NativePoint point);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int left, int top, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attribute, out NativeRect value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

    /// <summary>
    /// Follows owner links as well as parents (flag 3), so an owned dialog maps to its owning
    /// top-level window. A zero handle, or a zero result, returns the input unchanged.
    /// </summary>
    public static IntPtr GetRootOwner(IntPtr hwnd)
    {
      if (!(hwnd == IntPtr.Zero))
      {
        IntPtr rootOwner = GetAncestor(hwnd, 3u);
        if (!(rootOwner == IntPtr.Zero))
        {
          return rootOwner;
        }

        return hwnd;
      }

      return hwnd;
    }

    public static IntPtr GetForegroundRootWindow()
    {
      IntPtr foreground = GetForegroundWindow();
      // Flag 2 follows only the parent chain, so a focused child maps to its top-level window.
      // With no foreground window the raw handle, possibly zero, comes back.
      IntPtr root = ((foreground == IntPtr.Zero) ? IntPtr.Zero : GetAncestor(foreground, 2u));
      if (!(root == IntPtr.Zero))
      {
        return root;
      }

      return foreground;
    }

    public static int GetWindowProcessId(IntPtr hwnd)
    {
      // Only the process id is kept; the thread id that the call returns is discarded.
      GetWindowThreadProcessId(hwnd, out var value);
      return (int)value;
    }

    public static string GetWindowClassName(IntPtr hwnd)
    {
      System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(256);
      // 256 characters is the longest class name Win32 allows; a zero result means failure and
      // yields the fallback text from Assets.UiText.
      if (GetClassName(hwnd, stringBuilder, stringBuilder.Capacity) <= 0)
      {
        return Assets.UiText.Bp();
      }

      return stringBuilder.ToString();
    }

    public static string GetWindowTitle(IntPtr hwnd)
    {
      System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(512);
      // GetWindowText counts the terminator, so titles past 511 characters are cut. A zero result
      // covers both failure and an untitled window, and both return the same fallback text.
      if (GetWindowText(hwnd, stringBuilder, stringBuilder.Capacity) <= 0)
      {
        return Assets.UiText.Bp();
      }

      return stringBuilder.ToString();
    }

    /// <summary>
    /// Prefers the executable's file description, then the process name, then a fixed text when the
    /// process cannot be opened at all.
    /// </summary>
    public static string GetProcessDescription(IntPtr hwnd)
    {
      try
      {
        using (Process process = Process.GetProcessById(GetWindowProcessId(hwnd)))
        {
          try
          {
            // MainModule can throw for processes the caller may not inspect; the inner catch keeps
            // that from skipping the process-name fallback.
            string fileName = process.MainModule?.FileName;
            if (fileName != null)
            {
              string fileDescription = FileVersionInfo.GetVersionInfo(fileName).FileDescription;
              // A 12-character description is trimmed and returned; one of 60 characters or more
              // falls through to the process name.
              if (fileDescription != null && fileDescription.Length > 0 && fileDescription.Length < 60)
              {
                return fileDescription.Trim();
              }
            }
          }
          catch
          {
          }

          return process.ProcessName;
        }
      }
      catch
      {
        return Assets.UiText.BcG();
      }
    }

    public static bool IsSystemWindow(IntPtr hwnd)
    {
      string text = GetWindowClassName(hwnd);
      // Class names are checked first and process names second, both by exact string equality.
      if (text == Assets.UiText.Bcg() || text == Assets.UiText.BcH() || text == Assets.UiText.Bch() || text == Assets.UiText.BcI() || text == Assets.UiText.Bci() || text == Assets.UiText.BcJ())
      {
        return true;
      }

      try
      {
        using (Process process = Process.GetProcessById(GetWindowProcessId(hwnd)))
        {
          // The invariant culture keeps the lowercase match independent of the user's locale.
          string processName = process.ProcessName.ToLowerInvariant();
          return processName == Assets.UiText.Bcj()
            || processName == Assets.UiText.BcK()
            || processName == Assets.UiText.Bck()
            || processName == Assets.UiText.BcM()
            || processName == Assets.UiText.BcL()
            || processName == Assets.UiText.Bcl()
            || processName == Assets.UiText.Bcm()
            || processName == Assets.UiText.BcN();
        }
      }
      catch
      {
        // A process that has exited or cannot be opened counts as not a system window.
        return false;
      }
    }

    private static bool IsAnyModifierDown()
    {
      // GetAsyncKeyState sets the high bit while a key is down, making the short negative.
      return new int[5] { 16, 17, 18, 91, 92 }.Any((int virtualKey) => GetAsyncKeyState(virtualKey) < 0);
    }

    /// <summary>
    /// Polls every 10 ms; returns false if a modifier is still held after
    /// <paramref name="timeoutMs"/> milliseconds, so injected keys are not combined with
    /// physically held ones.
    /// </summary>
    public static async Task<bool> WaitForModifierReleaseAsync(int timeoutMs)
    {
      Stopwatch stopwatch = Stopwatch.StartNew();
      // The check runs before the timeout test, so a timeout of 0 still returns true when nothing
      // is held.
      while (IsAnyModifierDown())
      {
        if (stopwatch.ElapsedMilliseconds > timeoutMs)
        {
          return false;
        }

        await Task.Delay(10);
      }

      return true;
    }

    public static void SendForegroundUnlockKey()
    {
      // Does nothing unless Alt is held (bit 0x8000); otherwise it taps virtual key 232 down and
      // up and ignores SendInputs' report.
      if ((GetAsyncKeyState(18) & 0x8000) == 0)
      {
        return;
      }

      InputRecord[] inputs = new InputRecord[2]
      {
        CreateKeyInput(232, isKeyUp: false),
        CreateKeyInput(232, isKeyUp: true)
      };
      SendInputs(inputs);
    }

    /// <summary>
    /// Type 1 is a keyboard input and flag 2 is key-up; the scan code is mapped from the virtual
    /// key, and <paramref name="virtualKey"/> is truncated to 16 bits.
    /// </summary>
    private static InputRecord CreateKeyInput(int virtualKey, bool isKeyUp)
    {
      // Default zeroes Time and ExtraInfo, and a zero time lets the system stamp the event itself.
      InputRecord result = default(InputRecord);
      result.Type = 1;
      InputUnion union = default(InputUnion);
      // Map type 0 turns the virtual key into a scan code, or 0 when none exists.
      union.KeyboardInput = new KeyboardInputData
      {
        VirtualKey = (ushort)virtualKey,
        ScanCode = (ushort)MapVirtualKey((uint)virtualKey, 0u),
        Flags = (uint)(isKeyUp ? 2 : 0)
      };
      result.Union = union;
      return result;
    }

    private static string SendInputs(InputRecord[] inputs)
    {
      // SendInput returns how many events it inserted, and the third argument must match the
      // marshalled record size.
      uint sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<InputRecord>());
      if (sent != inputs.Length)
      {
        // The last error is read straight after SendInput, which is why SetLastError is on the
        // import. The message joins the sent count, the expected count and that error with texts
        // from Assets.UiText.
        return $"{sent}{Assets.UiText.Hs()}{inputs.Length}{Assets.UiText.Bcn()}{Marshal.GetLastWin32Error()}{Assets.UiText.CH()}";
      }

      // On success the report is just the count, such as "4" for SendUnicodeCharacter.
      return sent.ToString();
    }

    public static string SendUnicodeCharacter(char character)
    {
      // Presses Control, then the key whose virtual-key code equals the character's UTF-16 value,
      // releases that key, and releases Control last.
      return SendInputs(new InputRecord[4]
      {
        CreateKeyInput(17, isKeyUp: false),
        CreateKeyInput(character, isKeyUp: false),
        CreateKeyInput(character, isKeyUp: true),
        CreateKeyInput(17, isKeyUp: true)
      });
    }

    public static void SendRightArrowKey()
    {
      // Virtual key 39 is the right arrow; press and release go in one call, so SendInput does not
      // interleave other input between them.
      InputRecord[] inputs = new InputRecord[2]
      {
        CreateKeyInput(39, isKeyUp: false),
        CreateKeyInput(39, isKeyUp: true)
      };
      SendInputs(inputs);
    }

    /// <summary>
    /// <paramref name="previousSequence"/> must be the sequence number read before triggering the
    /// copy, or a change that already happened is missed; polls every 12 ms for up to
    /// <paramref name="timeoutMs"/> ms.
    /// </summary>
    public static async Task<bool> WaitForClipboardChangeAsync(uint previousSequence, int timeoutMs)
    {
      Stopwatch stopwatch = Stopwatch.StartNew();
      // The sequence number changes on every clipboard write, even one that leaves the text the
      // same.
      while (GetClipboardSequenceNumber() == previousSequence)
      {
        if (stopwatch.ElapsedMilliseconds > timeoutMs)
        {
          return false;
        }

        await Task.Delay(12);
      }

      return true;
    }

    /// <summary>
    /// Up to 3 focus attempts, each polled 20 times at 15 ms, about 900 ms in all; the check
    /// compares root windows, so <paramref name="hwnd"/> should be a root window.
    /// </summary>
    public static async Task<bool> WaitForForegroundWindowAsync(IntPtr hwnd)
    {
      // An invalid handle fails at once instead of spending the full retry time.
      if (!IsWindow(hwnd))
      {
        return false;
      }

      for (int i = 0; i < 3; i++)
      {
        // The result is ignored; success is judged only by the polling that follows.
        SetForegroundWindow(hwnd);
        for (int j = 0; j < 20; j++)
        {
          if (GetForegroundRootWindow() == hwnd)
          {
            return true;
          }

          await Task.Delay(15);
        }
      }

      // One last check after the final 15 ms wait.
      return GetForegroundRootWindow() == hwnd;
    }

    /// <summary>
    /// Returns the bottom-left of the caret of the window's GUI thread in screen coordinates. It
    /// falls back to the mouse cursor when there is no caret, the caret has no height, or the
    /// converted point lies outside the window.
    /// </summary>
    public static NativePoint GetCaretScreenPosition(IntPtr hwnd)
    {
      GuiThreadInfo info = new GuiThreadInfo
      {
        StructSize = Marshal.SizeOf<GuiThreadInfo>()
      };
      uint threadId = GetWindowThreadProcessId(hwnd, out _);
      if (GetGUIThreadInfo(threadId, ref info) && info.CaretWindow != IntPtr.Zero && info.CaretRect.Bottom > info.CaretRect.Top)
      {
        NativePoint point = new NativePoint
        {
          X = info.CaretRect.Left,
          Y = info.CaretRect.Bottom
        };
        // The bounds are inclusive: a window from (100,100) to (900,700) accepts (120,700) but
        // rejects (120,701).
        if (ClientToScreen(info.CaretWindow, ref point) && GetWindowRect(hwnd, out var rect) && point.X >= rect.Left && point.X <= rect.Right && point.Y >= rect.Top && point.Y <= rect.Bottom)
        {
          return point;
        }
      }

      GetCursorPos(out var cursor);
      return cursor;
    }

    public static NativeRect GetMonitorWorkArea(NativePoint point)
    {
      MonitorInfo info = new MonitorInfo
      {
        StructSize = Marshal.SizeOf<MonitorInfo>()
      };
      // Flag 2 picks the nearest monitor, so a point off every screen still gets a work area.
      GetMonitorInfo(MonitorFromPoint(point, 2u), ref info);
      return info.WorkAreaRect;
    }

    /// <summary>
    /// Because it copies from the screen, anything drawn over the window appears in the image. It
    /// returns null for an invalid or minimized window, unreadable bounds, a visible part under 40
    /// pixels either way, or any exception.
    /// </summary>
    public static byte[] CaptureWindowPng(IntPtr hwnd)
    {
      if (!IsWindow(hwnd) || IsIconic(hwnd))
      {
        return null;
      }

      // The previous context is kept so the finally block restores the thread's DPI mode on every
      // path.
      IntPtr previousContext = SetThreadDpiAwarenessContext(PerMonitorAwareV2Context);
      try
      {
        // Attribute 9 is the extended frame bounds, which leave out the invisible resize border.
        // GetWindowRect is the fallback, and null comes back only if both fail.
        if (DwmGetWindowAttribute(hwnd, 9, out var value, Marshal.SizeOf<NativeRect>()) != 0 && !GetWindowRect(hwnd, out value))
        {
          return null;
        }

        Rectangle virtualScreen = System.Windows.Forms.SystemInformation.VirtualScreen;
        // Clips the window to the virtual screen spanning all monitors; a window from x=-50 to
        // 700, on a screen starting at 0, is copied from 0 to 700, width 700.
        int left = Math.Max(value.Left, virtualScreen.Left);
        int top = Math.Max(value.Top, virtualScreen.Top);
        int right = Math.Min(value.Right, virtualScreen.Right);
        int bottom = Math.Min(value.Bottom, virtualScreen.Bottom);
        int width = right - left;
        int height = bottom - top;
        // A window wholly off-screen gives zero or negative width and also ends here.
        if (width < 40 || height < 40)
        {
          return null;
        }

        using Bitmap bitmap = new Bitmap(width, height);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
          graphics.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, height));
        }

        using MemoryStream memoryStream = new MemoryStream();
        bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
        return memoryStream.ToArray();
      }
      catch
      {
        return null;
      }
      finally
      {
        // Zero means the switch failed and nothing changed, so there is nothing to restore.
        if (previousContext != IntPtr.Zero)
        {
          SetThreadDpiAwarenessContext(previousContext);
        }
      }
    }

    public static Task<IDataObject> GetClipboardDataAsync()
    {
      // Reads get 1500 ms and writes 2000 ms; null and false are the fallback values handed over.
      return RunWithTimeoutAsync<IDataObject>(CaptureClipboardSnapshot, 1500, null);
    }

    public static Task<bool> RestoreClipboardAsync(IDataObject saved)
    {
      return RunWithTimeoutAsync(delegate
      {
        RestoreClipboardSnapshot(saved);
        return true;
      }, 2000, false);
    }

    public static Task<string> GetClipboardTextAsync()
    {
      return RunWithTimeoutAsync<string>(ReadClipboardText, 1500, null);
    }

    public static Task<bool> SetClipboardTextAsync(string text)
    {
      return RunWithTimeoutAsync(() => WriteClipboardText(text), 2000, false);
    }

    /// <summary>
    /// Copies up to six named formats plus a bitmap into a new DataObject, so the snapshot outlives
    /// later clipboard writes. It returns null when the clipboard is empty, nothing could be
    /// copied, or reading fails.
    /// </summary>
    private static IDataObject CaptureClipboardSnapshot()
    {
      try
      {
        IDataObject current = RetryClipboard(delegate
        {
          return System.Windows.Clipboard.GetDataObject();
        });
        if (current == null)
        {
          return null;
        }

        DataObject snapshot = new DataObject();
        int copiedFormats = 0;
        string[] formats = new string[6]
        {
          System.Windows.DataFormats.UnicodeText,
          System.Windows.DataFormats.Rtf,
          System.Windows.DataFormats.Html,
          System.Windows.DataFormats.CommaSeparatedValue,
          System.Windows.DataFormats.FileDrop,
          Assets.UiText.Bco()
        };
        foreach (string format in formats)
        {
          try
          {
            // With autoConvert off, only formats stored as such are taken, not converted variants;
            // null data is skipped and not counted.
            if (!current.GetDataPresent(format, autoConvert: false) || current.GetData(format, autoConvert: false) is not { } data)
            {
              continue;
            }

            snapshot.SetData(format, data);
            copiedFormats++;
          }
          catch
          {
          }
        }

        try
        {
          // Read through GetImage and frozen, so the image can be used from threads other than the
          // one that read it.
          if (current.GetDataPresent(System.Windows.DataFormats.Bitmap))
          {
            System.Windows.Media.Imaging.BitmapSource image = System.Windows.Clipboard.GetImage();
            if (image != null)
            {
              if (image.CanFreeze)
              {
                image.Freeze();
              }

              snapshot.SetImage(image);
              copiedFormats++;
            }
          }
        }
        catch
        {
        }

        // A null snapshot later makes RestoreClipboardSnapshot clear the clipboard instead of
        // writing it.
        if (copiedFormats <= 0)
        {
          return null;
        }

        return snapshot;
      }
      catch
      {
        return null;
      }
    }

    private static void RestoreClipboardSnapshot(IDataObject snapshot)
    {
      // Null clears the clipboard; otherwise copy true keeps the data after the application exits.
      // Failures left after retries are swallowed, so RestoreClipboardAsync's delegate still
      // returns true.
      try
      {
        if (snapshot == null)
        {
          RetryClipboard(delegate
          {
            System.Windows.Clipboard.Clear();
            return true;
          });
        }
        else
        {
          RetryClipboard(delegate
          {
            System.Windows.Clipboard.SetDataObject(snapshot, copy: true);
            return true;
          });
        }
      }
      catch
      {
      }
    }

    private static string ReadClipboardText()
    {
      try
      {
        // Null when the clipboard holds no text or the retries run out.
        return RetryClipboard(delegate
        {
          if (System.Windows.Clipboard.ContainsText())
          {
            return System.Windows.Clipboard.GetText();
          }

          return (string)null;
        });
      }
      catch
      {
        return null;
      }
    }

    private static bool WriteClipboardText(string text)
    {
      try
      {
        // Next to the Unicode text, three extra formats named by Assets.UiText are each set to a
        // new four-byte stream.
        DataObject dataObject = new DataObject();
        dataObject.SetData(System.Windows.DataFormats.UnicodeText, text);
        dataObject.SetData(Assets.UiText.BcP(), new MemoryStream(new byte[4]));
        dataObject.SetData(Assets.UiText.Bcp(), new MemoryStream(new byte[4]));
        dataObject.SetData(Assets.UiText.BcQ(), new MemoryStream(new byte[4]));
        RetryClipboard(delegate
        {
          System.Windows.Clipboard.SetDataObject(dataObject, copy: true);
          return true;
        });
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Makes up to nine attempts: the filters catch while i is 0 to 7, sleeping 25 ms each, about
    /// 200 ms in all. The ninth failure reaches the caller's catch. COMException derives from
    /// ExternalException, so the first clause takes it and the second handles other external
    /// errors.
    /// </summary>
    private static T RetryClipboard<T>(Func<T> action)
    {
      for (int i = 0; ; i++)
      {
        try
        {
          return action();
        }
        catch (COMException) when (i < 8)
        {
          Thread.Sleep(25);
        }
        catch (ExternalException) when (i < 8)
        {
          Thread.Sleep(25);
        }
      }
    }
  }
}
