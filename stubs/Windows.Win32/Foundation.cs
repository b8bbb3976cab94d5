// Stand-in for the Windows.Win32.Foundation types that CsWin32 generates on Windows: the handle,
// BOOL and string shapes that the project's interop lines use. Neither the generator nor Windows
// is here.
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    public readonly struct HWND : IEquatable<HWND>
    {
        public readonly nint Value;

        public HWND(nint value) => Value = value;

        public static HWND Null => default;

        public bool IsNull => Value == 0;

        public static implicit operator nint(HWND value) => value.Value;

        public static bool operator ==(HWND left, HWND right) => left.Value == right.Value;

        public static bool operator !=(HWND left, HWND right) => !(left == right);

        public bool Equals(HWND other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HWND other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }

    public readonly struct LPARAM
    {
        public readonly nint Value;

        public LPARAM(nint value) => Value = value;

        public static implicit operator nint(LPARAM value) => value.Value;

        public static implicit operator LPARAM(nint value) => new(value);
    }

    public readonly struct BOOL
    {
        public readonly int Value;

        public BOOL(bool value) => Value = value ? 1 : 0;

        public static implicit operator bool(BOOL value) => value.Value != 0;

        public static implicit operator BOOL(bool value) => new(value);
    }

    /// <summary>A pointer to a constant null-terminated string of 16-bit characters.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly unsafe struct PCWSTR
    {
        public readonly char* Value;

        public PCWSTR(char* value) => Value = value;

        public int Length
        {
            get
            {
                if (Value == null)
                    return 0;
                int length = 0;
                while (Value[length] != '\0')
                    length++;
                return length;
            }
        }

        public override string? ToString() => Value == null ? null : new string(Value, 0, Length);
    }
}
