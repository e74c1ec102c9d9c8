namespace FENVETIA.UI.Imaging
{
    /// <summary>One frame of a picture in the editor: its pixels and, for a GIF, how long it shows.</summary>
    public sealed class EditFrame
    {
        public RgbaImage Image { get; set; }
        public int DelayMs { get; set; }

        public EditFrame(RgbaImage image, int delayMs)
        {
            Image = image;
            DelayMs = delayMs;
        }
    }
}
