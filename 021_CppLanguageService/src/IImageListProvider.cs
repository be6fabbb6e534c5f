using System.Windows.Forms;

/// <summary>
/// Provider of image lists
/// </summary>
public interface IImageListProvider
{
    /// <summary>
    /// Index of the error icon; WarningIconIndex and InfoIconIndex give the other two.
    /// </summary>
    int IconWidth { get; }

    ImageList GetImageList();

    int WarningIconIndex { get; }

    int InfoIconIndex { get; }
}
