// Stand-in for ZXing.Net.Mobile.Forms in this app's variant (with TakePicture and ReturnPictureTaken):
// the camera view has no camera here, so a typed code stands for a scanned one, and a picture is a
// blank NV21 frame of the size that CameraResolutionSelector picks. BarcodeFormat and Result are ZXing.Net's.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class CameraResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public delegate CameraResolution CameraResolutionSelectorDelegate(List<CameraResolution> availableResolutions);

    public class MobileBarcodeScanningOptions
    {
        public bool TryHarder { get; set; }
        public bool TryInverted { get; set; }
        public bool PureBarcode { get; set; }
        public bool AutoRotate { get; set; }
        public bool UseFrontCameraIfAvailable { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; set; }
        public CameraResolutionSelectorDelegate CameraResolutionSelector { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);

        public delegate void PictureTakenDelegate(byte[] data, int width, int height);

        public event ScanResultDelegate OnScanResult;

        public event PictureTakenDelegate ReturnPictureTaken;

        public ZXing.Mobile.MobileBarcodeScanningOptions Options { get; set; } = new ZXing.Mobile.MobileBarcodeScanningOptions();
        public bool IsScanning { get; set; }
        public bool IsAnalyzing { get; set; }
        public bool HasTorch => false;
        public bool IsTorchOn { get; set; }

        /// <summary>The frame arrives on the main thread, in the resolution the selector picks from the camera's list.</summary>
        public void TakePicture()
        {
            var available = new List<ZXing.Mobile.CameraResolution>
            {
                new ZXing.Mobile.CameraResolution { Width = 320, Height = 240 },
                new ZXing.Mobile.CameraResolution { Width = 640, Height = 480 }
            };
            var size = Options.CameraResolutionSelector?.Invoke(available) ?? available[0];
            var frame = new byte[size.Width * size.Height * 3 / 2];
            for (int i = 0; i < frame.Length; i++)
                frame[i] = 128;
            Device.BeginInvokeOnMainThread(() => ReturnPictureTaken?.Invoke(frame, size.Width, size.Height));
        }

        /// <summary>A code held to the camera is decoded off the main thread, as a camera's results are.</summary>
        internal void Scan(string code)
        {
            if (IsScanning && IsAnalyzing)
                Task.Run(() => OnScanResult?.Invoke(new Result(code, null, null, BarcodeFormat.QR_CODE)));
        }
    }

    public class ZXingDefaultOverlay : Grid
    {
        public string TopText { get; set; }
        public string BottomText { get; set; }
        public bool ShowFlashButton { get; set; }

        public event EventHandler FlashButtonClicked;
    }
}
