// Stand-in for the host game (not the game's code): notifications, serialization and small namespaces the mod imports.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi.Core.Notifications
{
    /// <summary>A kind of notification (its Id names it, e.g. "CropCouldNotBeStored").</summary>
    public partial class NotificationProto : Proto
    {
        public NotificationProto(ProtoId id, Str strings) : base(id, strings) { }
        public NotificationProto(string id) : base(id) { } // host-only
    }

    public partial interface INotificationsManager
    {
        void AddNotification(NotificationProto proto, IEntity? entity);
        void RemoveNotification(NotificationProto proto, IEntity? entity);
    }

    /// <summary>Keeps the active notifications.</summary>
    public partial class NotificationsManager : INotificationsManager
    {
        private readonly List<(NotificationProto Proto, IEntity? Entity)> m_active = new List<(NotificationProto, IEntity?)>();
        public IReadOnlyList<(NotificationProto Proto, IEntity? Entity)> ActiveNotifications => m_active;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddNotification(NotificationProto proto, IEntity? entity)
        {
            if (!m_active.Contains((proto, entity))) m_active.Add((proto, entity));
        }

        public void RemoveNotification(NotificationProto proto, IEntity? entity) => m_active.Remove((proto, entity));
    }

    /// <summary>Shows one kind of notification for one entity while active.</summary>
    public partial class EntityNotificator
    {
        private readonly INotificationsManager m_manager;
        public NotificationProto Proto { get; }
        public bool IsActive { get; private set; }
        public EntityNotificator(INotificationsManager manager, NotificationProto proto) { m_manager = manager; Proto = proto; }
        public void Activate(IEntity entity) { if (IsActive) return; IsActive = true; m_manager.AddNotification(Proto, entity); }
        public void Deactivate(IEntity entity) { if (!IsActive) return; IsActive = false; m_manager.RemoveNotification(Proto, entity); }
    }
}

namespace Mafi.Serialization
{
    /// <summary>Marks a class that writes its own Serialize/Deserialize methods.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed partial class ManuallyWrittenSerializationAttribute : Attribute { }

    /// <summary>Writes objects to a blob; each class instance is written once, its data later.</summary>
    public partial class BlobWriter
    {
        private readonly Dictionary<object, int> m_ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        private readonly Queue<(object, Action<object, BlobWriter>)> m_pending = new Queue<(object, Action<object, BlobWriter>)>();
        private readonly System.IO.BinaryWriter m_writer;
        public System.IO.MemoryStream Stream { get; } = new System.IO.MemoryStream();

        public BlobWriter() { m_writer = new System.IO.BinaryWriter(Stream); }

        public void WriteInt(int v) => m_writer.Write(v);
        public void WriteString(string v) => m_writer.Write(v);

        /// <summary>Writes a reference; true when the object is new and its data must follow.</summary>
        public bool TryStartClassSerialization(object value)
        {
            if (value == null) { WriteInt(0); return false; }
            if (m_ids.TryGetValue(value, out int id)) { WriteInt(id); return false; }
            m_ids[value] = id = m_ids.Count + 1;
            WriteInt(-id);
            return true;
        }

        public void EnqueueDataSerialization(object value, Action<object, BlobWriter> action) => m_pending.Enqueue((value, action));

        public void FinalizeSerialization() // host-only
        {
            while (m_pending.Count > 0) { var (v, a) = m_pending.Dequeue(); a(v, this); }
            m_writer.Flush();
        }
    }

    /// <summary>Reads what a BlobWriter wrote.</summary>
    public partial class BlobReader
    {
        private readonly Dictionary<int, object> m_objects = new Dictionary<int, object>();
        private readonly Queue<(object, Action<object, BlobReader>)> m_pending = new Queue<(object, Action<object, BlobReader>)>();
        private readonly System.IO.BinaryReader m_reader;

        public BlobReader(byte[] data) { m_reader = new System.IO.BinaryReader(new System.IO.MemoryStream(data)); }

        public int ReadInt() => m_reader.ReadInt32();
        public string ReadString() => m_reader.ReadString();

        /// <summary>Reads a reference; true when it is a new object whose data follows.</summary>
        public bool TryStartClassDeserialization<T>(out T result) where T : class
        {
            int id = ReadInt();
            if (id == 0) { result = null!; return false; }
            if (id > 0) { result = (T)m_objects[id]; return false; }
            result = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
            m_objects[-id] = result;
            return true;
        }

        public void EnqueueDataDeserialization(object value, Action<object, BlobReader> action) => m_pending.Enqueue((value, action));

        public void FinalizeDeserialization() // host-only
        {
            while (m_pending.Count > 0) { var (v, a) = m_pending.Dequeue(); a(v, this); }
        }
    }
}

namespace Mafi.Localization
{
    public static partial class LocStrExtensions
    {
        /// <summary>Wraps a text that is already translated.</summary>
        public static LocStrFormatted AsLoc(this string text) => new LocStrFormatted(text);
    }
}

// The mod imports these namespaces without using a type from them; each needs one declaration to exist.
namespace Mafi.Base { internal static partial class NamespaceMarker { } }
namespace Mafi.Core.Game { internal static partial class NamespaceMarker { } }
namespace Mafi.Core.Population { internal static partial class NamespaceMarker { } }
