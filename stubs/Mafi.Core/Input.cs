// Stand-in for the host game (not the game's code): player input commands (Mafi.Core.Input).
using System;
using System.Collections.Generic;

namespace Mafi.Core.Input
{
    /// <summary>A command the player issues; it runs on the next simulation step.</summary>
    public partial interface IInputCommand { }

    public partial interface IInputScheduler
    {
        void ScheduleInputCmd<T>(T cmd) where T : IInputCommand;
    }

    /// <summary>Queues commands; each one is handed to the registered processor on the next sim step.</summary>
    public partial class InputScheduler : IInputScheduler
    {
        private readonly List<IInputCommand> m_pending = new List<IInputCommand>();
        private readonly List<IInputCommand> m_processed = new List<IInputCommand>();
        private readonly Dictionary<Type, Action<IInputCommand>> m_processors = new Dictionary<Type, Action<IInputCommand>>();

        public IReadOnlyList<IInputCommand> PendingCommands => m_pending;
        public IReadOnlyList<IInputCommand> ProcessedCommands => m_processed; // host-only

        public void ScheduleInputCmd<T>(T cmd) where T : IInputCommand
        {
            if (cmd == null) throw new ArgumentNullException(nameof(cmd));
            m_pending.Add(cmd);
        }

        public void RegisterProcessor<T>(Action<T> processor) where T : IInputCommand // host-only
            => m_processors[typeof(T)] = c => processor((T)c);

        /// <summary>Runs every pending command (part of one sim step).</summary>
        public void ProcessPendingCommands() // host-only
        {
            var cmds = m_pending.ToArray();
            m_pending.Clear();
            foreach (var cmd in cmds)
            {
                if (m_processors.TryGetValue(cmd.GetType(), out var p)) p(cmd);
                m_processed.Add(cmd);
            }
        }
    }
}
