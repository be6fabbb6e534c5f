using System.Windows.Forms;

/// <summary>
/// Provider of image lists
/// </summary>
public interface IImageListProvider
{
    /// <summary>
    /// Every icon in the list is expected to share this width and the height below.
    /// </summary>
    int IconWidth { get; }

    ImageList GetImageList();

    int IconHeight { get; }

    /// <summary>
    /// Valid icon indexes run from 0 to IconCount - 1.
    /// </summary>
    int IconCount { get; }
}
