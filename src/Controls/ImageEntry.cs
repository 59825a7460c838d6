namespace GarreZo.Controls
{
    public enum ImageAlignment
    {
        Left,
        Right
    }

    /// <summary>
    /// Entry with a drawable beside its text; the Android handler draws it at twice the given size.
    /// </summary>
    public class ImageEntry : Entry
    {
        public string Image { get; set; }
        public ImageAlignment ImageAlignment { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
    }
}
