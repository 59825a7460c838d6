// Stand-in for the FFImageLoading.Maui package (not served here): an Image with the caching and
// downsampling settings GarreZo's pages set; the image itself is shown as MAUI shows it.
namespace FFImageLoading.Maui
{
    public class CachedImage : Image
    {
        public TimeSpan? CacheDuration { get; set; }
        public double DownsampleHeight { get; set; }
        public double DownsampleWidth { get; set; }
        public bool BitmapOptimizations { get; set; }
    }
}
