/*
 * Shows an image decoded from raw bytes as a read-only preview pane. EditedBytes is always null,
 * and the file name becomes the title.
 */
using System.Windows.Controls;
using FENVETIA.Core.Models;
using FENVETIA.UI.Preview;
using System.IO;
using System.Windows.Media.Imaging;

namespace FENVETIA.UI.Preview;

public partial class ImagePreview : UserControl, IPreviewPane
{
    public string Title { get; private set; } = "(image)";
    public ImagePreview() { InitializeComponent(); }
    public byte[]? EditedBytes => null;

    public void LoadBytes(byte[] bytes, string fileName)
    {
        Title = fileName;
        using var ms = new MemoryStream(bytes);
        // OnLoad decodes the image now, so the stream can be disposed.
        Img.Source = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }
}
