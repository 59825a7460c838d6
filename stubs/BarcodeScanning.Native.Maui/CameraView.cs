// Stand-in for the BarcodeScanning.Native.Maui package (not served here): a camera view that, while
// enabled, reads each frame of the Device stand-in's camera (an image file) with ZXing.Net and
// reports the codes it found.
using Device;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace BarcodeScanning
{
    public enum CameraFacing
    {
        Back,
        Front
    }

    public enum CaptureQuality
    {
        Lowest,
        Low,
        Medium,
        High,
        Highest
    }

    [Flags]
    public enum BarcodeFormats
    {
        None = 0,
        QRCode = 1,
        All = ~0
    }

    public class BarcodeResult
    {
        public string RawValue { get; init; }
        public byte[] RawBytes { get; init; }
    }

    public class OnDetectionFinishedEventArg : EventArgs
    {
        public IReadOnlyList<BarcodeResult> BarcodeResults { get; init; }
    }

    public class CameraView : View
    {
        /// <summary>
        /// This stub stores VibrationOnDetected, CaptureQuality, TapToFocusEnabled, AimMode,
        /// TorchOn and CameraFacing without using them, whereas the package applies them to the
        /// camera.
        /// </summary>
        public bool VibrationOnDetected { get; set; }
        public CaptureQuality CaptureQuality { get; set; }
        public bool ForceInverted { get; set; }
        public bool TapToFocusEnabled { get; set; }
        public BarcodeFormats BarcodeSymbologies { get; set; } = BarcodeFormats.All;
        public bool AimMode { get; set; }
        public bool TorchOn { get; set; }
        public CameraFacing CameraFacing { get; set; }

        public event EventHandler<OnDetectionFinishedEventArg> OnDetectionFinished;

        bool cameraEnabled;
        public bool CameraEnabled
        {
            get => cameraEnabled;
            set
            {
                Phone.Camera.FrameShown -= Detect;
                cameraEnabled = value;
                if (value)
                    Phone.Camera.FrameShown += Detect;
            }
        }

        void Detect(string frame)
        {
            if (!IsEnabled)
                return;
            using var bitmap = SKBitmap.Decode(frame).Copy(SKColorType.Bgra8888);
            // Any BarcodeSymbologies value other than All makes this stub look for QR codes only,
            // whereas the package honours each format flag that is set.
            var reader = new BarcodeReaderGeneric
            {
                Options = new DecodingOptions
                {
                    PossibleFormats = BarcodeSymbologies == BarcodeFormats.All ? null : new[] { BarcodeFormat.QR_CODE },
                    TryHarder = true,
                    TryInverted = ForceInverted,
                }
            };
            var found = reader.DecodeMultiple(new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32)) ?? Array.Empty<Result>();
            OnDetectionFinished?.Invoke(this, new OnDetectionFinishedEventArg
            {
                BarcodeResults = found.Select(r => new BarcodeResult { RawValue = r.Text, RawBytes = r.RawBytes }).ToList()
            });
        }
    }
}
