/// <summary>
/// An action applied to one item (ManagedInstance.Apply).
/// </summary>
internal delegate void ItemAction<T>(T item);
