// Stand-in for the host game (not the game's code): Option<T>, Log and small shared interfaces.
using System;

namespace Mafi
{
    /// <summary>An optional reference or value.</summary>
    public readonly partial struct Option<T> : IEquatable<Option<T>>
    {
        private readonly T m_value;
        public readonly bool HasValue;
        public Option(T value) { m_value = value; HasValue = value is not null; }
        public static readonly Option<T> None = default;
        public bool IsNone => !HasValue;
        public T Value => HasValue ? m_value : throw new InvalidOperationException("Option has no value.");
        public T? ValueOrNull => HasValue ? m_value : default;
        public T ValueOr(T other) => HasValue ? m_value : other;
        public static implicit operator Option<T>(T value) => new Option<T>(value);
        public bool Equals(Option<T> o) => HasValue == o.HasValue && (!HasValue || Equals(m_value, o.m_value));
        public override bool Equals(object? o) => o is Option<T> op && Equals(op);
        public override int GetHashCode() => HasValue ? m_value!.GetHashCode() : 0;
        public override string ToString() => HasValue ? $"Some({m_value})" : "None";
    }

    public static partial class Option
    {
        public static Option<T> Some<T>(T value) => new Option<T>(value);
        public static Option<T> Create<T>(T? value) where T : class => value is null ? Option<T>.None : new Option<T>(value);
    }

    /// <summary>The game's log; writes to the console.</summary>
    public static partial class Log
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Info(string message) { Console.WriteLine("[Info] " + message); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Warning(string message) { Console.WriteLine("[Warning] " + message); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Error(string message) { Console.WriteLine("[Error] " + message); }
    }
}
