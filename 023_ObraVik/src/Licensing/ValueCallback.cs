/// <summary>
/// Hands one value to whoever registered for it (licence data, log lines, program output).
/// </summary>
public delegate void ValueCallback<T>(T value);
