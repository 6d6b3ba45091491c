// Stand-in for the host game (not the game's code): events, the simulation loop and saving.
using System;
using System.Collections.Generic;

namespace Mafi
{
    public partial interface IEvent { }

    /// <summary>An event whose subscriptions are not saved with the game.</summary>
    public partial interface IEventNonSaveable
    {
        void AddNonSaveable<TOwner>(TOwner owner, Action handler) where TOwner : class;
        void RemoveNonSaveable<TOwner>(TOwner owner, Action handler) where TOwner : class;
    }

    public partial interface IEventNonSaveable<T>
    {
        void AddNonSaveable<TOwner>(TOwner owner, Action<T> handler) where TOwner : class;
        void RemoveNonSaveable<TOwner>(TOwner owner, Action<T> handler) where TOwner : class;
    }

    /// <summary>A parameterless event with owned handlers.</summary>
    public partial class Event : IEvent, IEventNonSaveable
    {
        private readonly List<(object Owner, Action Handler)> m_handlers = new List<(object, Action)>();
        public int HandlersCount => m_handlers.Count;
        public void AddNonSaveable<TOwner>(TOwner owner, Action handler) where TOwner : class => m_handlers.Add((owner, handler));
        public void RemoveNonSaveable<TOwner>(TOwner owner, Action handler) where TOwner : class
            => m_handlers.RemoveAll(h => ReferenceEquals(h.Owner, owner) && h.Handler == handler);
        public void Invoke() { foreach (var h in m_handlers.ToArray()) h.Handler(); } // host-only
    }

    /// <summary>An event with one argument and owned handlers.</summary>
    public partial class Event<T> : IEvent, IEventNonSaveable<T>
    {
        private readonly List<(object Owner, Action<T> Handler)> m_handlers = new List<(object, Action<T>)>();
        public int HandlersCount => m_handlers.Count;
        public void AddNonSaveable<TOwner>(TOwner owner, Action<T> handler) where TOwner : class => m_handlers.Add((owner, handler));
        public void RemoveNonSaveable<TOwner>(TOwner owner, Action<T> handler) where TOwner : class
            => m_handlers.RemoveAll(h => ReferenceEquals(h.Owner, owner) && h.Handler == handler);
        public void Invoke(T arg) { foreach (var h in m_handlers.ToArray()) h.Handler(arg); } // host-only
    }
}

namespace Mafi.Core.Simulation
{
    /// <summary>Number of a simulation step.</summary>
    public readonly partial struct SimStep : IEquatable<SimStep>, IComparable<SimStep>
    {
        public readonly int Value;
        public SimStep(int value) { Value = value; }
        public bool Equals(SimStep o) => Value == o.Value;
        public override bool Equals(object? o) => o is SimStep s && Equals(s);
        public override int GetHashCode() => Value;
        public int CompareTo(SimStep o) => Value.CompareTo(o.Value);
        public override string ToString() => "Step " + Value;
    }

    public partial interface ISimLoopEvents
    {
        IEvent Update { get; }
        SimStep CurrentStep { get; }
    }

    /// <summary>Fires the simulation's per-step events.</summary>
    public partial class SimLoopEvents : ISimLoopEvents
    {
        private readonly Event m_update = new Event();
        public IEvent Update => m_update;
        public SimStep CurrentStep { get; private set; }

        /// <summary>Runs one simulation step: fires Update, then advances the step counter.</summary>
        public void RunOneStep() // host-only
        {
            m_update.Invoke();
            CurrentStep = new SimStep(CurrentStep.Value + 1);
        }
    }
}

namespace Mafi.Core.SaveGame
{
    public partial interface ISaveManager
    {
        string GameName { get; }
        event Action OnSaveStart;
        event Action<bool> OnSaveDone;
    }

    /// <summary>Holds the save's name; fires the save events when the game is saved.</summary>
    public partial class SaveManager : ISaveManager
    {
        public string GameName { get; private set; } = "NewGame";
        public event Action? OnSaveStart;
        public event Action<bool>? OnSaveDone;

        public void SetGameName(string name) => GameName = name; // host-only

        /// <summary>Saves the game: OnSaveStart, then OnSaveDone(true).</summary>
        public void SaveGame(string? name = null) // host-only
        {
            if (name != null) GameName = name;
            OnSaveStart?.Invoke();
            OnSaveDone?.Invoke(true);
        }
    }
}
