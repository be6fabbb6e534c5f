using System.Collections.Generic;

namespace ObraVik.Add_In
{
    /// <summary>
    /// The commands typed into the GDB session window, browsed with Up (older) and Down (newer).
    /// Adding a command returns the browsing position to after the newest one.
    /// </summary>
    public class History
    {
        readonly List<string> _Commands = new List<string>();
        int _Position;

        public string PreviousCommand => _Commands.Count == 0 ? null : _Commands[_Commands.Count - 1];

        /// <summary>
        /// A command equal to the newest one is not stored twice.
        /// </summary>
        public void AddCommand(string command)
        {
            if (string.IsNullOrEmpty(command))
                return;
            if (command != PreviousCommand)
                _Commands.Add(command);
            _Position = _Commands.Count;
        }

        /// <summary>
        /// The command one step older (direction -1) or newer (+1) than the last one returned; null
        /// when there is none in that direction, the position then staying where it was.
        /// </summary>
        public string GetHistoricCommand(int direction)
        {
            int position = _Position + direction;
            if (position < 0 || position >= _Commands.Count)
                return null;
            _Position = position;
            return _Commands[position];
        }
    }
}
