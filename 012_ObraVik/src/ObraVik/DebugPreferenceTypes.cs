namespace ObraVik
{
    // Debugger state that ObraVikUserPreferences keeps per user. Nothing in the tree reads their
    // contents yet.

    public class GDBSignalList
    {
        public class SignalInfo
        {
        }
    }

    public class CatchpointManager
    {
        public class CatchpointList
        {
            public class CatchpointSummary
            {
            }
        }
    }
}
