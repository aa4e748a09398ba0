/*
 * Adds extension members (static ones on nint, double, Environment and Marshal, instance ones on
 * nint, nuint and Control) so the rest of the code can call them on frameworks whose types lack
 * them. Each member is rebuilt from older APIs such as IntPtr, Stopwatch, byte-wise Marshal reads
 * and writes, and a screen Graphics.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SytaTix;

/// <summary>Members that the code calls and net48 (with Polyfill) or Mono's WinForms lack.</summary>
internal static class Compatibility
{
    /// <summary>
    /// The DPI is read once, from a Graphics for window handle zero, and then cached for the life
    /// of the process.
    /// </summary>
    private static readonly Lazy<int> ScreenDpi = new(() =>
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(graphics.DpiX);
    });

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
        public static int Size => IntPtr.Size;
    }

    extension(nint value)
    {
        public long ToInt64() => ((IntPtr)value).ToInt64();
    }

    extension(nuint value)
    {
        public ulong ToUInt64() => ((UIntPtr)value).ToUInt64();
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Environment)
    {
        // Converts Stopwatch ticks to milliseconds; multiplying before dividing keeps sub-second
        // precision, e.g. timestamp 25,000,000 at frequency 10,000,000 gives 2500.
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(Marshal)
    {
        public static string? PtrToStringUTF8(nint pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            // Counts bytes up to the first zero byte, so the terminator is not part of the decoded
            // string.
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        public static nint StringToCoTaskMemUTF8(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // One extra byte holds the zero terminator written below. The caller owns the block
            // and frees it with Marshal.FreeCoTaskMem.
            nint pointer = Marshal.AllocCoTaskMem(bytes.Length + 1);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            Marshal.WriteByte(pointer, bytes.Length, 0);
            return pointer;
        }
    }

    extension(Control control)
    {
        // Every control reports the same cached screen DPI, whichever monitor it sits on.
        public int DeviceDpi => ScreenDpi.Value;
    }
}
