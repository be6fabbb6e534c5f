namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    /// <summary>
    /// Per-user state of the Real-Time Watch window, kept in ObraVikUserPreferences.
    /// </summary>
    public class RealTimeWatchPreferences
    {
    }
}
