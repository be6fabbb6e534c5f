using System.Collections.Generic;
using System.Linq;

namespace ObraVik
{
    /// <summary>
    /// The catchpoints of a session's gdb (its "catch" events: C++ exceptions thrown or caught, and on Linux forks
    /// and program starts), as the GDB Session window sets them. ObraVikUserPreferences keeps their summary per user.
    /// </summary>
    public class CatchpointManager
    {
        readonly NativeEngine m_engine;
        readonly Dictionary<string, int> m_numbers = new Dictionary<string, int>();

        public CatchpointManager(NativeEngine engine)
        {
            m_engine = engine;
        }

        public class CatchpointList
        {
            public class CatchpointSummary
            {
                /// <summary>gdb's names of the events that stop the program ("throw", "catch", "fork" ...)</summary>
                public List<string> Events = new List<string>();
            }
        }

        /// <summary>The catchpoints gdb has</summary>
        public CatchpointList.CatchpointSummary Current { get; private set; } = new CatchpointList.CatchpointSummary();

        /// <summary>Deletes the catchpoints that summary lacks and has gdb create the others</summary>
        public void Apply(CatchpointList.CatchpointSummary summary)
        {
            var events = summary?.Events ?? new List<string>();
            string error;
            foreach (var old in m_numbers.Where(c => !events.Contains(c.Key)).ToList())
            {
                m_engine.ExecuteConsoleCommand("delete " + old.Value, out error);
                m_numbers.Remove(old.Key);
            }

            var template = m_engine.Workarounds.CreateCatchpoint;
            foreach (var name in events.Where(e => !m_numbers.ContainsKey(e)))
            {
                var lines = m_engine.ExecuteConsoleCommand(string.Format(template.Command ?? "catch {0}", name), out error);
                var match = lines == null || template.ReplyTemplate == null ? null : template.ReplyTemplate.Match(string.Join("\n", lines));
                int number;
                if (match != null && match.Success && int.TryParse(match.Groups[template.idxCatchpointNumber].Value, out number))
                    m_numbers[name] = number;
            }
            Current = new CatchpointList.CatchpointSummary { Events = m_numbers.Keys.ToList() };
        }
    }
}
