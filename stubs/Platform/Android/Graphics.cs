// Stand-in for Android.Graphics: the image calls the app makes on a camera frame (NV21 to JPEG,
// downsampled decode, rotation, JPEG output), done for real with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Android.Graphics
{
    public enum ImageFormatType { Nv21 = 17 }

    public class Rect
    {
        public int Left, Top, Right, Bottom;

        public Rect(int left, int top, int right, int bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
    }

    public class YuvImage
    {
        readonly byte[] data;
        readonly int width, height;

        /// <summary>
        /// format and strides are ignored, so rows are taken as width bytes apart, where Android
        /// honours the given strides.
        /// </summary>
        public YuvImage(byte[] yuv, ImageFormatType format, int width, int height, int[] strides)
        {
            data = yuv; this.width = width; this.height = height;
        }

        /// <summary>Converts the NV21 frame (a Y plane, then interleaved V and U at half size) to RGB and writes a JPEG.</summary>
        public bool CompressToJpeg(Rect rectangle, int quality, Stream stream)
        {
            using (var bitmap = new System.Drawing.Bitmap(rectangle.Right - rectangle.Left, rectangle.Bottom - rectangle.Top))
            {
                for (int y = rectangle.Top; y < rectangle.Bottom; y++)
                    for (int x = rectangle.Left; x < rectangle.Right; x++)
                    {
                        int uv = width * height + (y / 2) * width + (x / 2) * 2;
                        double Y = data[y * width + x], V = data[uv] - 128, U = data[uv + 1] - 128;
                        bitmap.SetPixel(x - rectangle.Left, y - rectangle.Top, Color.FromArgb(Clamp(Y + 1.402 * V), Clamp(Y - 0.344 * U - 0.714 * V), Clamp(Y + 1.772 * U)));
                    }
                Bitmap.SaveJpeg(bitmap, quality, stream);
            }
            return true;
        }

        static int Clamp(double value) => (int)Math.Max(0, Math.Min(255, value));
    }

    public class Matrix
    {
        internal float Degrees;

        public void SetRotate(float degrees)
        {
            Degrees = degrees;
        }
    }

    public class Bitmap
    {
        public enum CompressFormat { Jpeg }

        internal System.Drawing.Bitmap Image;

        public int Width => Image.Width;
        public int Height => Image.Height;

        /// <summary>Copies the area, turned by the matrix's rotation (multiples of 90 degrees).</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            var copy = source.Image.Clone(new Rectangle(x, y, width, height), source.Image.PixelFormat);
            // Other angles leave the copy unturned and filter is ignored, where Android applies
            // any rotation the matrix holds.
            switch (((int)m.Degrees % 360 + 360) % 360)
            {
                case 90: copy.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                case 180: copy.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                case 270: copy.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
            }
            return new Bitmap { Image = copy };
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            SaveJpeg(Image, quality, stream);
            return true;
        }

        internal static void SaveJpeg(System.Drawing.Image image, int quality, Stream stream)
        {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
            image.Save(stream, codec, parameters);
        }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InJustDecodeBounds;
            public int InSampleSize = 1;
            public int OutWidth, OutHeight;
        }

        /// <summary>With InJustDecodeBounds only the size is read; otherwise the image is decoded at 1/InSampleSize.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            using (var image = System.Drawing.Image.FromStream(new MemoryStream(data, offset, length)))
            {
                // OutWidth and OutHeight stay the full size and InSampleSize is used as given,
                // where Android reports the sampled size and rounds the sample down to a power of
                // two: 3 on a 900-pixel-wide image gives 300 here, 450 on Android.
                opts.OutWidth = image.Width;
                opts.OutHeight = image.Height;
                if (opts.InJustDecodeBounds)
                    return null;
                int sample = Math.Max(1, opts.InSampleSize);
                return new Bitmap { Image = new System.Drawing.Bitmap(image, Math.Max(1, image.Width / sample), Math.Max(1, image.Height / sample)) };
            }
        }
    }
}
