// Stand-in for the host game (not the game's code): basic value types of namespace Mafi.
using System;

namespace Mafi
{
    /// <summary>Fixed-point number with 16 fractional bits.</summary>
    public readonly partial struct Fix32 : IEquatable<Fix32>, IComparable<Fix32>
    {
        public const int FRAC_BITS = 16;
        public readonly int RawValue;
        private Fix32(int raw, bool _) { RawValue = raw; }
        public static Fix32 FromRaw(int raw) => new Fix32(raw, true);
        public static readonly Fix32 Zero = default;
        public static readonly Fix32 One = FromRaw(1 << FRAC_BITS);
        public static readonly Fix32 MaxValue = FromRaw(int.MaxValue);
        public static readonly Fix32 MinValue = FromRaw(int.MinValue);
        public static Fix32 FromInt(int v) => FromRaw(v << FRAC_BITS);
        public static Fix32 FromFloat(float v) => FromRaw((int)Math.Round(v * (1 << FRAC_BITS)));
        public static Fix32 FromDouble(double v) => FromRaw((int)Math.Round(v * (1 << FRAC_BITS)));
        public int IntegerPart => RawValue >> FRAC_BITS;
        public int ToIntFloored() => RawValue >> FRAC_BITS;
        public int ToIntRounded() => (int)Math.Round(ToDouble());
        public int ToIntCeiled() => (int)Math.Ceiling(ToDouble());
        public float ToFloat() => RawValue / (float)(1 << FRAC_BITS);
        public double ToDouble() => RawValue / (double)(1 << FRAC_BITS);
        public bool IsZero => RawValue == 0;
        public bool IsPositive => RawValue > 0;
        public bool IsNegative => RawValue < 0;
        public Fix32 Abs() => FromRaw(Math.Abs(RawValue));
        public static implicit operator Fix32(int v) => FromInt(v);
        public static explicit operator Fix32(float v) => FromFloat(v);
        public static explicit operator Fix32(double v) => FromDouble(v);
        public static Fix32 operator +(Fix32 a, Fix32 b) => FromRaw(a.RawValue + b.RawValue);
        public static Fix32 operator -(Fix32 a, Fix32 b) => FromRaw(a.RawValue - b.RawValue);
        public static Fix32 operator -(Fix32 a) => FromRaw(-a.RawValue);
        public static Fix32 operator *(Fix32 a, Fix32 b) => FromRaw((int)(((long)a.RawValue * b.RawValue) >> FRAC_BITS));
        public static Fix32 operator /(Fix32 a, Fix32 b) => FromRaw((int)(((long)a.RawValue << FRAC_BITS) / b.RawValue));
        public static bool operator ==(Fix32 a, Fix32 b) => a.RawValue == b.RawValue;
        public static bool operator !=(Fix32 a, Fix32 b) => a.RawValue != b.RawValue;
        public static bool operator <(Fix32 a, Fix32 b) => a.RawValue < b.RawValue;
        public static bool operator >(Fix32 a, Fix32 b) => a.RawValue > b.RawValue;
        public static bool operator <=(Fix32 a, Fix32 b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Fix32 a, Fix32 b) => a.RawValue >= b.RawValue;
        public bool Equals(Fix32 o) => RawValue == o.RawValue;
        public override bool Equals(object? o) => o is Fix32 f && Equals(f);
        public override int GetHashCode() => RawValue;
        public int CompareTo(Fix32 o) => RawValue.CompareTo(o.RawValue);
        public override string ToString() => ToDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Fixed-point number with 32 fractional bits.</summary>
    public readonly partial struct Fix64 : IEquatable<Fix64>, IComparable<Fix64>
    {
        public readonly long RawValue;
        private Fix64(long raw, bool _) { RawValue = raw; }
        public static Fix64 FromRaw(long raw) => new Fix64(raw, true);
        public static readonly Fix64 Zero = default;
        public static readonly Fix64 MaxValue = FromRaw(long.MaxValue);
        public static readonly Fix64 MinValue = FromRaw(long.MinValue);
        public double ToDouble() => RawValue / 4294967296.0;
        public static Fix64 FromDouble(double v) => FromRaw((long)Math.Round(v * 4294967296.0));
        public static implicit operator Fix64(int v) => FromRaw((long)v << 32);
        public static implicit operator Fix64(Fix32 v) => FromRaw((long)v.RawValue << 16);
        public static Fix64 operator +(Fix64 a, Fix64 b) => FromRaw(a.RawValue + b.RawValue);
        public static Fix64 operator -(Fix64 a, Fix64 b) => FromRaw(a.RawValue - b.RawValue);
        public static Fix64 operator *(Fix64 a, Fix64 b) => FromDouble(a.ToDouble() * b.ToDouble());
        public static bool operator ==(Fix64 a, Fix64 b) => a.RawValue == b.RawValue;
        public static bool operator !=(Fix64 a, Fix64 b) => a.RawValue != b.RawValue;
        public static bool operator <(Fix64 a, Fix64 b) => a.RawValue < b.RawValue;
        public static bool operator >(Fix64 a, Fix64 b) => a.RawValue > b.RawValue;
        public static bool operator <=(Fix64 a, Fix64 b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Fix64 a, Fix64 b) => a.RawValue >= b.RawValue;
        public bool Equals(Fix64 o) => RawValue == o.RawValue;
        public override bool Equals(object? o) => o is Fix64 f && Equals(f);
        public override int GetHashCode() => RawValue.GetHashCode();
        public int CompareTo(Fix64 o) => RawValue.CompareTo(o.RawValue);
        public override string ToString() => ToDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Percentage; 100% is RawValue 100_000.</summary>
    public readonly partial struct Percent : IEquatable<Percent>, IComparable<Percent>
    {
        public const int PERCENT_SCALE = 1000;
        public readonly int RawValue;
        private Percent(int raw, bool _) { RawValue = raw; }
        public static Percent FromRaw(int raw) => new Percent(raw, true);
        public static Percent FromPercentVal(int percent) => FromRaw(percent * PERCENT_SCALE);
        public static Percent FromRatio(long num, long den) => den == 0 ? Zero : FromRaw((int)(num * 100 * PERCENT_SCALE / den));
        public static readonly Percent Zero = default;
        public static readonly Percent Hundred = FromPercentVal(100);
        public int ToIntPercentRounded() => (int)Math.Round(RawValue / (double)PERCENT_SCALE);
        public float ToFloat() => RawValue / (100f * PERCENT_SCALE);
        public static bool operator ==(Percent a, Percent b) => a.RawValue == b.RawValue;
        public static bool operator !=(Percent a, Percent b) => a.RawValue != b.RawValue;
        public static bool operator <(Percent a, Percent b) => a.RawValue < b.RawValue;
        public static bool operator >(Percent a, Percent b) => a.RawValue > b.RawValue;
        public static bool operator <=(Percent a, Percent b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Percent a, Percent b) => a.RawValue >= b.RawValue;
        public bool Equals(Percent o) => RawValue == o.RawValue;
        public override bool Equals(object? o) => o is Percent p && Equals(p);
        public override int GetHashCode() => RawValue;
        public int CompareTo(Percent o) => RawValue.CompareTo(o.RawValue);
        public override string ToString() => (RawValue / (double)PERCENT_SCALE).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    public readonly partial struct Quantity : IEquatable<Quantity>, IComparable<Quantity>
    {
        public readonly int Value;
        public Quantity(int value) { Value = value; }
        public static readonly Quantity Zero = default;
        public static readonly Quantity One = new Quantity(1);
        public static readonly Quantity MaxValue = new Quantity(int.MaxValue);
        public bool IsZero => Value == 0;
        public bool IsNotZero => Value != 0;
        public bool IsPositive => Value > 0;
        public bool IsNegative => Value < 0;
        public Quantity Min(Quantity o) => Value <= o.Value ? this : o;
        public Quantity Max(Quantity o) => Value >= o.Value ? this : o;
        public static Quantity operator +(Quantity a, Quantity b) => new Quantity(a.Value + b.Value);
        public static Quantity operator -(Quantity a, Quantity b) => new Quantity(a.Value - b.Value);
        public static Quantity operator -(Quantity a) => new Quantity(-a.Value);
        public static Quantity operator *(Quantity a, int b) => new Quantity(a.Value * b);
        public static Quantity operator /(Quantity a, int b) => new Quantity(a.Value / b);
        public static bool operator ==(Quantity a, Quantity b) => a.Value == b.Value;
        public static bool operator !=(Quantity a, Quantity b) => a.Value != b.Value;
        public static bool operator <(Quantity a, Quantity b) => a.Value < b.Value;
        public static bool operator >(Quantity a, Quantity b) => a.Value > b.Value;
        public static bool operator <=(Quantity a, Quantity b) => a.Value <= b.Value;
        public static bool operator >=(Quantity a, Quantity b) => a.Value >= b.Value;
        public bool Equals(Quantity o) => Value == o.Value;
        public override bool Equals(object? o) => o is Quantity q && Equals(q);
        public override int GetHashCode() => Value;
        public int CompareTo(Quantity o) => Value.CompareTo(o.Value);
        public override string ToString() => Value.ToString();
    }

    public readonly partial struct QuantityLarge : IEquatable<QuantityLarge>, IComparable<QuantityLarge>
    {
        public readonly long Value;
        public QuantityLarge(long value) { Value = value; }
        public static readonly QuantityLarge Zero = default;
        public bool IsZero => Value == 0;
        public bool IsPositive => Value > 0;
        public static implicit operator QuantityLarge(Quantity q) => new QuantityLarge(q.Value);
        public static QuantityLarge operator +(QuantityLarge a, QuantityLarge b) => new QuantityLarge(a.Value + b.Value);
        public static QuantityLarge operator -(QuantityLarge a, QuantityLarge b) => new QuantityLarge(a.Value - b.Value);
        public static bool operator ==(QuantityLarge a, QuantityLarge b) => a.Value == b.Value;
        public static bool operator !=(QuantityLarge a, QuantityLarge b) => a.Value != b.Value;
        public static bool operator <(QuantityLarge a, QuantityLarge b) => a.Value < b.Value;
        public static bool operator >(QuantityLarge a, QuantityLarge b) => a.Value > b.Value;
        public static bool operator <=(QuantityLarge a, QuantityLarge b) => a.Value <= b.Value;
        public static bool operator >=(QuantityLarge a, QuantityLarge b) => a.Value >= b.Value;
        public bool Equals(QuantityLarge o) => Value == o.Value;
        public override bool Equals(object? o) => o is QuantityLarge q && Equals(q);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(QuantityLarge o) => Value.CompareTo(o.Value);
        public override string ToString() => Value.ToString();
    }

    /// <summary>Simulation time in ticks (10 ticks per second).</summary>
    public readonly partial struct Duration : IEquatable<Duration>, IComparable<Duration>
    {
        public const int TICKS_PER_SECOND = 10;
        public readonly int Ticks;
        public Duration(int ticks) { Ticks = ticks; }
        public static readonly Duration Zero = default;
        public static readonly Duration OneTick = new Duration(1);
        public static Duration FromTicks(int ticks) => new Duration(ticks);
        public float Seconds => Ticks / (float)TICKS_PER_SECOND;
        public bool IsZero => Ticks == 0;
        public bool IsPositive => Ticks > 0;
        public static Duration operator +(Duration a, Duration b) => new Duration(a.Ticks + b.Ticks);
        public static Duration operator -(Duration a, Duration b) => new Duration(a.Ticks - b.Ticks);
        public static bool operator ==(Duration a, Duration b) => a.Ticks == b.Ticks;
        public static bool operator !=(Duration a, Duration b) => a.Ticks != b.Ticks;
        public static bool operator <(Duration a, Duration b) => a.Ticks < b.Ticks;
        public static bool operator >(Duration a, Duration b) => a.Ticks > b.Ticks;
        public static bool operator <=(Duration a, Duration b) => a.Ticks <= b.Ticks;
        public static bool operator >=(Duration a, Duration b) => a.Ticks >= b.Ticks;
        public bool Equals(Duration o) => Ticks == o.Ticks;
        public override bool Equals(object? o) => o is Duration d && Equals(d);
        public override int GetHashCode() => Ticks;
        public int CompareTo(Duration o) => Ticks.CompareTo(o.Ticks);
        public override string ToString() => Ticks + " ticks";
    }

    /// <summary>Length in whole tiles.</summary>
    public readonly partial struct RelTile1i : IEquatable<RelTile1i>, IComparable<RelTile1i>
    {
        public readonly int Value;
        public RelTile1i(int value) { Value = value; }
        public static readonly RelTile1i Zero = default;
        public static RelTile1i operator +(RelTile1i a, RelTile1i b) => new RelTile1i(a.Value + b.Value);
        public static RelTile1i operator -(RelTile1i a, RelTile1i b) => new RelTile1i(a.Value - b.Value);
        public static bool operator ==(RelTile1i a, RelTile1i b) => a.Value == b.Value;
        public static bool operator !=(RelTile1i a, RelTile1i b) => a.Value != b.Value;
        public static bool operator <(RelTile1i a, RelTile1i b) => a.Value < b.Value;
        public static bool operator >(RelTile1i a, RelTile1i b) => a.Value > b.Value;
        public static bool operator <=(RelTile1i a, RelTile1i b) => a.Value <= b.Value;
        public static bool operator >=(RelTile1i a, RelTile1i b) => a.Value >= b.Value;
        public bool Equals(RelTile1i o) => Value == o.Value;
        public override bool Equals(object? o) => o is RelTile1i t && Equals(t);
        public override int GetHashCode() => Value;
        public int CompareTo(RelTile1i o) => Value.CompareTo(o.Value);
        public override string ToString() => Value + " tiles";
    }

    /// <summary>2D offset or size in whole tiles.</summary>
    public readonly partial struct RelTile2i : IEquatable<RelTile2i>
    {
        public readonly int X;
        public readonly int Y;
        public RelTile2i(int x, int y) { X = x; Y = y; }
        public static bool operator ==(RelTile2i a, RelTile2i b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(RelTile2i a, RelTile2i b) => !(a == b);
        public bool Equals(RelTile2i o) => this == o;
        public override bool Equals(object? o) => o is RelTile2i t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    /// <summary>Fractional length in tiles.</summary>
    public readonly partial struct RelTile1f : IEquatable<RelTile1f>, IComparable<RelTile1f>
    {
        public readonly Fix32 Value;
        public RelTile1f(Fix32 value) { Value = value; }
        public RelTile1f(int value) { Value = value; }
        public RelTile1f(float value) { Value = Fix32.FromFloat(value); }
        public static readonly RelTile1f Zero = default;
        public static bool operator ==(RelTile1f a, RelTile1f b) => a.Value == b.Value;
        public static bool operator !=(RelTile1f a, RelTile1f b) => a.Value != b.Value;
        public static bool operator <(RelTile1f a, RelTile1f b) => a.Value < b.Value;
        public static bool operator >(RelTile1f a, RelTile1f b) => a.Value > b.Value;
        public bool Equals(RelTile1f o) => Value == o.Value;
        public override bool Equals(object? o) => o is RelTile1f t && Equals(t);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(RelTile1f o) => Value.CompareTo(o.Value);
        public override string ToString() => Value + " tiles";
    }

    /// <summary>Height in tiles (fractional).</summary>
    public readonly partial struct HeightTilesF : IEquatable<HeightTilesF>, IComparable<HeightTilesF>
    {
        public readonly Fix32 Value;
        public HeightTilesF(Fix32 value) { Value = value; }
        public static readonly HeightTilesF Zero = default;
        public float ToFloat() => Value.ToFloat();
        public static HeightTilesF operator +(HeightTilesF a, ThicknessTilesF b) => new HeightTilesF(a.Value + b.Value);
        public static HeightTilesF operator -(HeightTilesF a, ThicknessTilesF b) => new HeightTilesF(a.Value - b.Value);
        public static ThicknessTilesF operator -(HeightTilesF a, HeightTilesF b) => new ThicknessTilesF(a.Value - b.Value);
        public static bool operator ==(HeightTilesF a, HeightTilesF b) => a.Value == b.Value;
        public static bool operator !=(HeightTilesF a, HeightTilesF b) => a.Value != b.Value;
        public static bool operator <(HeightTilesF a, HeightTilesF b) => a.Value < b.Value;
        public static bool operator >(HeightTilesF a, HeightTilesF b) => a.Value > b.Value;
        public static bool operator <=(HeightTilesF a, HeightTilesF b) => a.Value <= b.Value;
        public static bool operator >=(HeightTilesF a, HeightTilesF b) => a.Value >= b.Value;
        public bool Equals(HeightTilesF o) => Value == o.Value;
        public override bool Equals(object? o) => o is HeightTilesF t && Equals(t);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(HeightTilesF o) => Value.CompareTo(o.Value);
        public override string ToString() => Value.ToString();
    }

    /// <summary>Thickness of a layer in tiles (fractional).</summary>
    public readonly partial struct ThicknessTilesF : IEquatable<ThicknessTilesF>, IComparable<ThicknessTilesF>
    {
        public readonly Fix32 Value;
        public ThicknessTilesF(Fix32 value) { Value = value; }
        public static readonly ThicknessTilesF Zero = default;
        public bool IsPositive => Value.IsPositive;
        public bool IsNotPositive => !Value.IsPositive;
        public float ToFloat() => Value.ToFloat();
        public static ThicknessTilesF operator +(ThicknessTilesF a, ThicknessTilesF b) => new ThicknessTilesF(a.Value + b.Value);
        public static ThicknessTilesF operator -(ThicknessTilesF a, ThicknessTilesF b) => new ThicknessTilesF(a.Value - b.Value);
        public static bool operator ==(ThicknessTilesF a, ThicknessTilesF b) => a.Value == b.Value;
        public static bool operator !=(ThicknessTilesF a, ThicknessTilesF b) => a.Value != b.Value;
        public static bool operator <(ThicknessTilesF a, ThicknessTilesF b) => a.Value < b.Value;
        public static bool operator >(ThicknessTilesF a, ThicknessTilesF b) => a.Value > b.Value;
        public static bool operator <=(ThicknessTilesF a, ThicknessTilesF b) => a.Value <= b.Value;
        public static bool operator >=(ThicknessTilesF a, ThicknessTilesF b) => a.Value >= b.Value;
        public bool Equals(ThicknessTilesF o) => Value == o.Value;
        public override bool Equals(object? o) => o is ThicknessTilesF t && Equals(t);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ThicknessTilesF o) => Value.CompareTo(o.Value);
        public override string ToString() => Value.ToString();
    }

    /// <summary>Integer tile coordinate on the map.</summary>
    public readonly partial struct Tile2i : IEquatable<Tile2i>
    {
        public readonly int X;
        public readonly int Y;
        public Tile2i(int x, int y) { X = x; Y = y; }
        public static readonly Tile2i Zero = default;
        public Tile2f ToTile2f() => new Tile2f(X, Y);
        public Chunk2i ChunkCoord => new Chunk2i((int)Math.Floor(X / (double)Chunk2i.SIZE), (int)Math.Floor(Y / (double)Chunk2i.SIZE));
        public static Tile2i operator +(Tile2i a, Tile2i b) => new Tile2i(a.X + b.X, a.Y + b.Y);
        public static Tile2i operator -(Tile2i a, Tile2i b) => new Tile2i(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Tile2i a, Tile2i b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Tile2i a, Tile2i b) => !(a == b);
        public bool Equals(Tile2i o) => this == o;
        public override bool Equals(object? o) => o is Tile2i t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"[{X}, {Y}]";
    }

    /// <summary>A tile with its index in the terrain's flat arrays.</summary>
    public readonly partial struct Tile2iAndIndex : IEquatable<Tile2iAndIndex>
    {
        public readonly Tile2i TileCoord;
        public readonly int Index;
        public Tile2iAndIndex(Tile2i tile, int index) { TileCoord = tile; Index = index; }
        public int X => TileCoord.X;
        public int Y => TileCoord.Y;
        public Chunk2i ChunkCoord2i => TileCoord.ChunkCoord;
        public bool Equals(Tile2iAndIndex o) => Index == o.Index && TileCoord == o.TileCoord;
        public override bool Equals(object? o) => o is Tile2iAndIndex t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(TileCoord, Index);
        public override string ToString() => TileCoord + "#" + Index;
    }

    /// <summary>Fractional tile coordinate.</summary>
    public readonly partial struct Tile2f : IEquatable<Tile2f>
    {
        public readonly Fix32 X;
        public readonly Fix32 Y;
        public Tile2f(Fix32 x, Fix32 y) { X = x; Y = y; }
        public Tile2i Tile2i => new Tile2i(X.ToIntFloored(), Y.ToIntFloored());
        public Fix64 DistanceSqrTo(Tile2f o) { Fix64 dx = X - o.X, dy = Y - o.Y; return dx * dx + dy * dy; }
        public static Tile2f operator +(Tile2f a, Tile2f b) => new Tile2f(a.X + b.X, a.Y + b.Y);
        public static Tile2f operator -(Tile2f a, Tile2f b) => new Tile2f(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Tile2f a, Tile2f b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Tile2f a, Tile2f b) => !(a == b);
        public bool Equals(Tile2f o) => this == o;
        public override bool Equals(object? o) => o is Tile2f t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"[{X}, {Y}]";
    }



    /// <summary>Coordinate of a chunk of 64x64 tiles.</summary>
    public readonly partial struct Chunk2i : IEquatable<Chunk2i>
    {
        public const int SIZE = 64;
        public readonly int X;
        public readonly int Y;
        public Chunk2i(int x, int y) { X = x; Y = y; }
        public Tile2i Tile2i => new Tile2i(X * SIZE, Y * SIZE);
        public Chunk2i PlusXNeighbor => new Chunk2i(X + 1, Y);
        public Chunk2i MinusXNeighbor => new Chunk2i(X - 1, Y);
        public Chunk2i PlusYNeighbor => new Chunk2i(X, Y + 1);
        public Chunk2i MinusYNeighbor => new Chunk2i(X, Y - 1);
        public static Chunk2i operator +(Chunk2i a, Chunk2i b) => new Chunk2i(a.X + b.X, a.Y + b.Y);
        public static bool operator ==(Chunk2i a, Chunk2i b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Chunk2i a, Chunk2i b) => !(a == b);
        public bool Equals(Chunk2i o) => this == o;
        public override bool Equals(object? o) => o is Chunk2i c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"Chunk[{X}, {Y}]";
    }

    public readonly partial struct Vector2f : IEquatable<Vector2f>
    {
        public readonly Fix32 X;
        public readonly Fix32 Y;
        public Vector2f(Fix32 x, Fix32 y) { X = x; Y = y; }
        public static readonly Vector2f Zero = default;
        public static bool operator ==(Vector2f a, Vector2f b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2f a, Vector2f b) => !(a == b);
        public bool Equals(Vector2f o) => this == o;
        public override bool Equals(object? o) => o is Vector2f v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    /// <summary>Colour with 8-bit channels.</summary>
    public readonly partial struct ColorRgba : IEquatable<ColorRgba>
    {
        public readonly byte R, G, B, A;
        public ColorRgba(int r, int g, int b, int a = 255) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public ColorRgba(int rgb, int a = 255) : this((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF, a) { }
        public static readonly ColorRgba White = new ColorRgba(255, 255, 255, 255);
        public int ToIntRgba() => (R << 24) | (G << 16) | (B << 8) | A;
        public bool IsEmpty => R == 0 && G == 0 && B == 0 && A == 0;
        public bool IsNotEmpty => !IsEmpty;
        public static bool operator ==(ColorRgba a, ColorRgba b) => a.Equals(b);
        public static bool operator !=(ColorRgba a, ColorRgba b) => !a.Equals(b);
        public bool Equals(ColorRgba o) => R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object? o) => o is ColorRgba c && Equals(c);
        public override int GetHashCode() => ToIntRgba();
        public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";
    }

    /// <summary>A mod's or save's version.</summary>
    public readonly partial struct VersionSlim : IEquatable<VersionSlim>
    {
        public readonly int Major, Minor, Patch;
        public VersionSlim(int major, int minor, int patch) { Major = major; Minor = minor; Patch = patch; }
        public bool Equals(VersionSlim o) => Major == o.Major && Minor == o.Minor && Patch == o.Patch;
        public override bool Equals(object? o) => o is VersionSlim v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);
        public override string ToString() => $"{Major}.{Minor}.{Patch}";
    }

    public static partial class TilesExtensions
    {
        public static RelTile1i Tiles(this int value) => new RelTile1i(value);
        public static Quantity Quantity(this int value) => new Quantity(value);
        public static Duration Ticks(this int value) => new Duration(value);
        public static Percent Percent(this int value) => Mafi.Percent.FromPercentVal(value);
    }
}

namespace Mafi.Core
{
    /// <summary>Id of an entity in the world.</summary>
    public readonly partial struct EntityId : IEquatable<EntityId>
    {
        public readonly int Value;
        public EntityId(int value) { Value = value; }
        public static readonly EntityId Invalid = default;
        public bool IsValid => Value > 0;
        public static bool operator ==(EntityId a, EntityId b) => a.Value == b.Value;
        public static bool operator !=(EntityId a, EntityId b) => a.Value != b.Value;
        public bool Equals(EntityId o) => Value == o.Value;
        public override bool Equals(object? o) => o is EntityId e && Equals(e);
        public override int GetHashCode() => Value;
        public override string ToString() => "#" + Value;
    }
}
