/*
 * Turns a resource path into a recoloured bitmap when the bound value is true. The shared instance
 * loads the image from the application's resources and converts it to Bgra32. It rewrites every
 * pure black pixel to pure blue in place, then freezes the result. A false or non-bool value
 * returns the path parameter unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlreDor.View.Utils {
    public class ToolstripImageConverter : MarkupExtension, IValueConverter {
        private static ToolstripImageConverter _converter = null;

        public ToolstripImageConverter() {
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            if (_converter == null) {
                _converter = new ToolstripImageConverter();
            }

            return _converter;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {

            // A null or non-bool value also takes this branch.
            if (!(value is bool) || ((bool?)value) == false) {
                return parameter;
            }
            else {
                var resourcePath = parameter as string;
                // Only the first frame is used; OnLoad reads the whole stream during decoding.
                BitmapSource wbitmapSource = BitmapDecoder.Create(Application.GetResourceStream(new Uri(resourcePath, UriKind.Relative)).Stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];

                // Bgra32 fixes the byte order of each pixel as blue, green, red, alpha, and the
                // loop below relies on that order.
                if (wbitmapSource.Format != PixelFormats.Bgra32)
                    wbitmapSource = new FormatConvertedBitmap(wbitmapSource, PixelFormats.Bgra32, null, 0);

                WriteableBitmap writableBitmap = new WriteableBitmap(wbitmapSource);
                // This rounds bits up to whole bytes: (32 + 7) / 8 = 4 for Bgra32.
                var bytesPerPixel = (writableBitmap.Format.BitsPerPixel + 7) / 8;

                int width = writableBitmap.PixelWidth,
                height = writableBitmap.PixelHeight,
                stride = writableBitmap.BackBufferStride,
                x, y,
                xDelta = bytesPerPixel;

                writableBitmap.Lock();

                unsafe {
                    byte* line = (byte*)writableBitmap.BackBuffer;
                    int yCounter = 0;
                    // yCounter steps by stride, which may include row padding, and xCounter steps
                    // by four bytes; for example, pixel (2, 1) sits at stride + 8.
                    for (y = 0; y < height; y++) {
                        int xCounter = yCounter;
                        for (x = 0; x < width; x++) {
                            byte* pixel = (line + xCounter);
                            UInt32* b = (UInt32*)(pixel);
                            // Alpha is not checked, so a transparent black pixel also turns blue
                            // and keeps its alpha.
                            if (pixel[0] == 0 && pixel[1] == 0 && pixel[2] == 0) {
                                pixel[0] = 255;
                                pixel[1] = 0;
                                pixel[2] = 0;
                            }

                            xCounter += xDelta;
                        }

                        yCounter += stride;
                    }
                }
                // Marking the whole bitmap dirty before Unlock makes WPF redraw from the changed
                // back buffer.
                writableBitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
                writableBitmap.Unlock();

                // Once frozen, the bitmap cannot change and can be used from other threads.
                writableBitmap.Freeze();
                return writableBitmap;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return Binding.DoNothing;
        }

    }
}
