#pragma warning disable CS1591

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    /// <summary>Represents a null-terminated string of wide characters.</summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    [DebuggerDisplay("{Value}")]
    public readonly unsafe struct PWSTR : IEquatable<PWSTR>
    {
        /// <summary>A pointer to a null-terminated string of 16-bit Unicode characters. </summary>
        public readonly char* Value;

        /// <summary>Initializes a new instance of the <see cref="PWSTR" /> struct.</summary>
        /// <param name="value">The value.</param>
        public PWSTR(char* value)
        {
            this.Value = value;
        }

        /// <summary>Returns a value indicating whether two instances of <see cref="PWSTR" /> are equal.</summary>
        /// <param name="left">The first instance.</param>
        /// <param name="right">The second instance.</param>
        /// <returns>true if the instances are equal; otherwise, false.</returns>
        public static bool operator ==(PWSTR left, PWSTR right) => left.Value == right.Value;

        /// <summary>Returns a value indicating whether two instances of <see cref="PWSTR" /> are not equal.</summary>
        /// <param name="left">The first instance.</param>
        /// <param name="right">The second instance.</param>
        /// <returns>true if the instances are not equal; otherwise, false.</returns>
        public static bool operator !=(PWSTR left, PWSTR right) => !(left == right);

        /// <inheritdoc cref="IEquatable{T}.Equals(T)" />
        public bool Equals(PWSTR other) => Value == other.Value;

        /// <inheritdoc cref="object.Equals(object?)" />
        public override bool Equals(object? obj) => obj is PWSTR other && Equals(other);

        /// <inheritdoc cref="object.GetHashCode" />
        public override int GetHashCode() => unchecked((int)Value);

        /// <inheritdoc cref="object.ToString" />
        public override string? ToString() => new PCWSTR(Value).ToString();

        /// <summary>Gets a <see cref="Span{T}" /> over the data pointed to by the <see cref="Value" /> property. The length of the span is determined by calling <see cref="Length" />.</summary>
        /// <returns>A span that contains the data pointed to by the <see cref="Value" /> property, or <see cref="Span{T}.Empty" /> if the <see cref="Value" /> property is null.</returns>
        public Span<char> AsSpan() => Value != default ? new Span<char>(Value, Length) : default;

        private string DebuggerDisplay => ToString();

        /// <summary>Implicitly converts a pointer to a null-terminated string of 16-bit Unicode characters to a <see cref="PWSTR" />.</summary>
        /// <param name="value">The value.</param>
        public static implicit operator PWSTR(char* value) => new PWSTR(value);

        /// <summary>Implicitly converts a <see cref="PWSTR" /> to a pointer to a null-terminated string of 16-bit Unicode characters.</summary>
        /// <param name="value">The value.</param>
        public static implicit operator char*(PWSTR value) => value.Value;

        /// <summary>Implicitly converts a <see cref="PWSTR" /> to a <see cref="PCWSTR" />.</summary>
        /// <param name="value">The value to convert.</param>
        public static implicit operator PCWSTR(PWSTR value) => new PCWSTR(value.Value);

        /// <summary>Gets the length of the null-terminated string.</summary>
        /// <returns>The number of <c>wchar_t</c> characters in the string or 0 if the pointer is null.</returns>
        public int Length => new PCWSTR(Value).Length;
    }
}
