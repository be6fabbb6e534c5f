namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    /// <summary>
    /// Per-user state of the Real-Time Watch window, kept in ObraVikUserPreferences.
    /// </summary>
    public class RealTimeWatchPreferences
    {
        /// <summary>The watches of the window, restored when the next session starts</summary>
        public SavedRealTimeWatch[] Watches;
        /// <summary>IRealTimeTimeUnit.SelectableName of the unit that times are shown in</summary>
        public string TimeUnit;
    }
}
