using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32;

/// <summary>
/// A variable length inline array of values.
/// </summary>
/// <typeparam name="T">The type of value this struct holds.</typeparam>
internal struct VariableLengthInlineArray<T>
    where T : unmanaged
{
    /// <summary>
    /// Only the first element is declared; later elements live in memory past this struct, so the
    /// caller must own enough space for every index used.
    /// </summary>
    internal T e0;

    [UnscopedRef]
    internal ref T this[int index]
    {
        // No bounds check: any index past the real element count reads or writes foreign memory.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => ref Unsafe.Add(ref this.e0, index);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [UnscopedRef]
    internal Span<T> AsSpan(int length) => MemoryMarshal.CreateSpan(ref this.e0, length);
}
