// Stand-in for the recorder SDK's decoder, which cannot be had here: it decodes the JPEG frames of
// the stand-in recorder with System.Drawing and hands them out in the format set for the channel.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace OpnDvrLib
{
    public static class OpnDvrDecAPI
    {
        public enum DECResult { DRC_SUCCESS = 0, DRC_FAILED = 1 }

        public enum FlipMode { NO_FLIP = 0, TOP_BOTTOM_FLIP = 1 }

        [StructLayout(LayoutKind.Sequential)]
        public struct DVRDecoderPrepareInfo
        {
            public uint dwDecodeSize;
        }

        private const uint FormatRGB24 = 0x32424752;
        private const uint FormatYUY2 = 0x32555559;

        private class Decoder
        {
            public Dictionary<int, KeyValuePair<uint, FlipMode>> formats = new Dictionary<int, KeyValuePair<uint, FlipMode>>();
            public int channel;
            public byte[] pushed;
            public byte[] decoded;
            public uint format;
        }

        private static readonly Dictionary<int, Decoder> decoders = new Dictionary<int, Decoder>();

        public static int DVRDecoderOpen()
        {
            return OpnDvrAPI.AddHandle(decoders, new Decoder());
        }

        public static DECResult DVRDecoderClose(int handle)
        {
            lock (decoders)
            {
                return decoders.Remove(handle) ? DECResult.DRC_SUCCESS : DECResult.DRC_FAILED;
            }
        }

        public static DECResult DVRDecoderSetFormat(int handle, int channel, uint format, FlipMode flip)
        {
            Decoder decoder = OpnDvrAPI.Find(decoders, handle);
            if (decoder == null)
            {
                return DECResult.DRC_FAILED;
            }
            decoder.formats[channel] = new KeyValuePair<uint, FlipMode>(format, flip);
            return DECResult.DRC_SUCCESS;
        }

        public static DECResult DVRDecoderPush(int handle, int channel, IntPtr data, uint size)
        {
            Decoder decoder = OpnDvrAPI.Find(decoders, handle);
            if ((decoder == null) || (data == IntPtr.Zero))
            {
                return DECResult.DRC_FAILED;
            }
            decoder.channel = channel;
            decoder.pushed = new byte[size];
            Marshal.Copy(data, decoder.pushed, 0, (int)size);
            return DECResult.DRC_SUCCESS;
        }

        /// <summary>
        /// Decodes the pushed frame: RGB24 is 3 bytes a pixel in Format24bppRgb order, rows bottom
        /// up unless TOP_BOTTOM_FLIP is set; a channel without a format gets YUY2, rows top down.
        /// </summary>
        public static DECResult DVRDecoderPrepare(int handle, ref DVRDecoderPrepareInfo info)
        {
            Decoder decoder = OpnDvrAPI.Find(decoders, handle);
            if ((decoder == null) || (decoder.pushed == null))
            {
                return DECResult.DRC_FAILED;
            }
            try
            {
                KeyValuePair<uint, FlipMode> format;
                if (!decoder.formats.TryGetValue(decoder.channel, out format))
                {
                    format = new KeyValuePair<uint, FlipMode>(FormatYUY2, FlipMode.TOP_BOTTOM_FLIP);
                }
                int width, height;
                byte[] rgb = ReadJpeg(decoder.pushed, format.Value == FlipMode.TOP_BOTTOM_FLIP, out width, out height);
                decoder.decoded = (format.Key == FormatRGB24) ? rgb : RgbToYuy2(rgb, width, height);
                decoder.format = (format.Key == FormatRGB24) ? FormatRGB24 : FormatYUY2;
                decoder.pushed = null;
                info.dwDecodeSize = (uint)decoder.decoded.Length;
                return DECResult.DRC_SUCCESS;
            }
            catch (Exception)
            {
                decoder.pushed = null;
                return DECResult.DRC_FAILED;
            }
        }

        public static DECResult DVRDecoderPop(int handle, byte[] buffer, ref uint format)
        {
            Decoder decoder = OpnDvrAPI.Find(decoders, handle);
            if ((decoder == null) || (decoder.decoded == null) || (buffer.Length < decoder.decoded.Length))
            {
                return DECResult.DRC_FAILED;
            }
            Buffer.BlockCopy(decoder.decoded, 0, buffer, 0, decoder.decoded.Length);
            format = decoder.format;
            decoder.decoded = null;
            return DECResult.DRC_SUCCESS;
        }

        private static byte[] ReadJpeg(byte[] jpeg, bool topDown, out int width, out int height)
        {
            using (MemoryStream stream = new MemoryStream(jpeg))
            using (Bitmap bitmap = new Bitmap(stream))
            {
                width = bitmap.Width;
                height = bitmap.Height;
                byte[] rgb = new byte[width * height * 3];
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                for (int row = 0; row < height; row++)
                {
                    Marshal.Copy(bits.Scan0 + row * bits.Stride, rgb, (topDown ? row : height - 1 - row) * width * 3, width * 3);
                }
                bitmap.UnlockBits(bits);
                return rgb;
            }
        }

        /// <summary>
        /// BT.601 studio range; two pixels share U and V.
        /// </summary>
        private static byte[] RgbToYuy2(byte[] rgb, int width, int height)
        {
            byte[] yuy2 = new byte[width * height * 2];
            for (int pixel = 0; pixel + 1 < width * height; pixel += 2)
            {
                int b = rgb[pixel * 3], g = rgb[pixel * 3 + 1], r = rgb[pixel * 3 + 2];
                yuy2[pixel * 2] = Clamp(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                yuy2[pixel * 2 + 1] = Clamp(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                b = rgb[pixel * 3 + 3]; g = rgb[pixel * 3 + 4]; r = rgb[pixel * 3 + 5];
                yuy2[pixel * 2 + 2] = Clamp(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                yuy2[pixel * 2 + 3] = Clamp(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
            return yuy2;
        }

        /// <summary>
        /// Turns YUY2 (rows top down) into 3 bytes a pixel in Format24bppRgb order, rows top down
        /// when flip is set and bottom up otherwise.
        /// </summary>
        public static void DVRConvertYUV2RGB(byte[] src, byte[] dst, int width, int height, bool flip)
        {
            for (int pixel = 0; pixel < width * height; pixel++)
            {
                int pair = (pixel & ~1) * 2;
                int c = src[pixel * 2] - 16, d = src[pair + 1] - 128, e = src[pair + 3] - 128;
                int row = pixel / width;
                int target = ((flip ? row : height - 1 - row) * width + pixel % width) * 3;
                dst[target] = Clamp((298 * c + 516 * d + 128) >> 8);
                dst[target + 1] = Clamp((298 * c - 100 * d - 208 * e + 128) >> 8);
                dst[target + 2] = Clamp((298 * c + 409 * e + 128) >> 8);
            }
        }

        private static byte Clamp(int value)
        {
            return (byte)Math.Max(0, Math.Min(255, value));
        }
    }
}
