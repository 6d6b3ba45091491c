// Stand-in for the host game (not the game's code): protos and their databases (Mafi.Core.Prototypes).
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Localization;

namespace Mafi.Core.Prototypes
{
    /// <summary>Id of a proto (its string name).</summary>
    public readonly partial struct ProtoId : IEquatable<ProtoId>
    {
        public readonly string Value;
        public ProtoId(string value) { Value = value; }
        public static bool operator ==(ProtoId a, ProtoId b) => a.Value == b.Value;
        public static bool operator !=(ProtoId a, ProtoId b) => a.Value != b.Value;
        public bool Equals(ProtoId o) => Value == o.Value;
        public override bool Equals(object? o) => o is ProtoId p && Equals(p);
        public override int GetHashCode() => (Value ?? "").GetHashCode();
        public override string ToString() => Value ?? "";
    }

    /// <summary>Base of every prototype (the static description of a thing).</summary>
    public abstract partial class Proto
    {
        /// <summary>Name and description of a proto.</summary>
        public readonly partial struct Str
        {
            public readonly LocStr Name;
            public readonly LocStr DescShort;
            public Str(LocStr name, LocStr descShort = default) { Name = name; DescShort = descShort; }
            public static Str FromName(string id, string name) => new Str(LocalizationManager.CreateAlreadyLocalizedStr(id + "__name", name));
        }

        public ProtoId Id { get; }
        public Str Strings { get; }
        public bool IsNotAvailable { get; set; }

        protected Proto(ProtoId id, Str strings) { Id = id; Strings = strings; }
        protected Proto(string id) : this(new ProtoId(id), Str.FromName(id, id)) { } // host-only

        public override string ToString() => Id.Value;
    }

    /// <summary>All protos of the game.</summary>
    public partial class ProtosDb
    {
        private readonly List<Proto> m_protos = new List<Proto>();
        private readonly Dictionary<ProtoId, Proto> m_byId = new Dictionary<ProtoId, Proto>();

        public T Add<T>(T proto) where T : Proto // host-only
        {
            if (m_byId.ContainsKey(proto.Id)) throw new InvalidOperationException("Proto '" + proto.Id + "' already registered.");
            m_protos.Add(proto);
            m_byId[proto.Id] = proto;
            return proto;
        }

        public IEnumerable<T> All<T>() where T : Proto => m_protos.OfType<T>();
        public Option<T> Get<T>(ProtoId id) where T : Proto => m_byId.TryGetValue(id, out var p) && p is T t ? Option.Some(t) : Option<T>.None;
        public bool TryGetProto<T>(ProtoId id, out T proto) where T : Proto
        {
            var o = Get<T>(id);
            proto = o.ValueOrNull!;
            return o.HasValue;
        }
    }

    /// <summary>Protos the player has unlocked.</summary>
    public partial class UnlockedProtosDb
    {
        private readonly ProtosDb m_protosDb;
        private readonly HashSet<Proto> m_unlocked = new HashSet<Proto>();
        public UnlockedProtosDb(ProtosDb protosDb) { m_protosDb = protosDb; }
        public void Unlock(Proto proto) => m_unlocked.Add(proto); // host-only
        public bool IsUnlocked(Proto proto) => m_unlocked.Contains(proto);
        public IEnumerable<T> AllUnlocked<T>() where T : Proto => m_protosDb.All<T>().Where(m_unlocked.Contains);
    }
}
