using System.Windows.Forms;

/// <summary>
/// Provider of image lists
/// </summary>
public interface IImageListProvider
{
    /// <summary>
    /// Index of the error icon in the list; the warning and info icons have their own indexes.
    /// </summary>
    int IconWidth { get; }

    ImageList GetImageList();

    int WarningIconIndex { get; }

    int InfoIconIndex { get; }
}
