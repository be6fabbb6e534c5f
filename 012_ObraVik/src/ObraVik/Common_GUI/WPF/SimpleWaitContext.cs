using System;
using System.Threading;

namespace ObraVik.Common_GUI.WPF
{
    /// <summary>
    /// What SimpleWaitControl waits for: a condition polled every ConditionCheckInterval ms, an
    /// optional time limit (ms, 0 for none) that the progress bar counts down, and a cancel button.
    /// WaitConditionMet is set once the condition holds, the time is up or the user cancelled.
    /// </summary>
    public class SimpleWaitContext
    {
        readonly Func<bool> _Condition;
        readonly DateTime _Start = DateTime.Now;

        public SimpleWaitContext(Func<bool> condition, int timeLimit = 0)
        {
            _Condition = condition;
            TimeLimit = timeLimit;
        }

        public int TimeLimit { get; set; }
        public int ConditionCheckInterval { get; set; } = 200;
        public string HyperlinkTarget { get; set; }
        public ThreadStart CancelHandler { get; set; }
        public bool CancelPressed { get; set; }
        public ManualResetEvent WaitConditionMet { get; } = new ManualResetEvent(false);

        double ElapsedMilliseconds => (DateTime.Now - _Start).TotalMilliseconds;

        public bool IsDone => _Condition != null && _Condition();

        public bool TimedOut => TimeLimit != 0 && ElapsedMilliseconds >= TimeLimit;

        /// <summary>
        /// Percent of the time limit used, for a progress bar with the default maximum of 100.
        /// </summary>
        public double Progress => TimeLimit == 0 ? 0 : Math.Min(100, ElapsedMilliseconds * 100 / TimeLimit);
    }
}
