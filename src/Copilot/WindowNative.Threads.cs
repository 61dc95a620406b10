using System;
using System.Threading;
using System.Threading.Tasks;

namespace Copilot
{
  internal static partial class WindowNative
  {
    /// <summary>
    /// Runs <paramref name="work"/> on its own STA thread (the clipboard needs one) and gives its
    /// result, or <paramref name="fallback"/> when it throws or takes longer than
    /// <paramref name="ms"/> milliseconds; a timed-out thread is left to finish on its own.
    /// </summary>
    public static async Task<T> RunWithTimeoutAsync<T>(Func<T> work, int ms, T fallback)
    {
      var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
      var thread = new Thread(() =>
      {
        try { done.TrySetResult(work()); }
        catch { done.TrySetResult(fallback); }
      }) { IsBackground = true };
      if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      return await Task.WhenAny(done.Task, Task.Delay(ms)) == done.Task ? done.Task.Result : fallback;
    }

    /// <summary>Types each character of <paramref name="text"/> as a Unicode key press; false when not all were injected.</summary>
    public static bool SendUnicodeText(string text)
    {
      var inputs = new InputRecord[text.Length * 2];
      for (int i = 0; i < text.Length; i++)
      {
        // Flag 4 (KEYEVENTF_UNICODE) sends the character itself as the scan code.
        inputs[i * 2].Type = 1;
        inputs[i * 2].Union.KeyboardInput = new KeyboardInputData { ScanCode = text[i], Flags = 4 };
        inputs[i * 2 + 1].Type = 1;
        inputs[i * 2 + 1].Union.KeyboardInput = new KeyboardInputData { ScanCode = text[i], Flags = 4 | KeyEventKeyUp };
      }
      return inputs.Length > 0 && SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<InputRecord>()) == inputs.Length;
    }

    /// <summary>Presses the given virtual keys in order, then releases them in reverse order.</summary>
    public static string SendKeyCombo(int[] keys)
    {
      var inputs = new InputRecord[keys.Length * 2];
      for (int i = 0; i < keys.Length; i++)
      {
        inputs[i] = CreateKeyInput(keys[i], isKeyUp: false);
        inputs[inputs.Length - 1 - i] = CreateKeyInput(keys[i], isKeyUp: true);
      }
      return SendInputs(inputs);
    }
  }
}
