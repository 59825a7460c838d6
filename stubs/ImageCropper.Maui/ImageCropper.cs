// Stand-in for the ImageCropper.Maui package (not served here): the crop screen. The Device
// stand-in's user either confirms the picture as it is or answers a crop "left,top,right,bottom"
// in pixels; the result is written to a new file with SkiaSharp and handed to Success.
using Device;
using SkiaSharp;

namespace ImageCropper.Maui
{
    public class ImageCropper
    {
        public Action<string> Success { get; set; }

        public void Show(Page page, string imageFile)
        {
            Phone.Screen.Enqueue($"crop|{imageFile}");
            var answer = Phone.Answers.Count > 0 ? Phone.Answers.Dequeue() : "";
            using var image = SKBitmap.Decode(imageFile);
            var crop = answer.Split(',') is { Length: 4 } edges
                ? SKRectI.Create(int.Parse(edges[0]), int.Parse(edges[1]), int.Parse(edges[2]) - int.Parse(edges[0]), int.Parse(edges[3]) - int.Parse(edges[1]))
                : new SKRectI(0, 0, image.Width, image.Height);
            using var cropped = new SKBitmap(crop.Width, crop.Height);
            image.ExtractSubset(cropped, crop);
            var result = Path.Combine(Path.GetDirectoryName(imageFile), $"cropped_{Guid.NewGuid():N}.jpg");
            using (var file = File.Create(result))
                cropped.Encode(file, SKEncodedImageFormat.Jpeg, 90);
            Success?.Invoke(result);
        }
    }
}
