/*
 * WPF imaging helpers with no shared state. They render visuals to frozen bitmaps or to XPS files,
 * recolor pack-resource images, and move bitmaps between WPF and System.Drawing, either through
 * in-memory PNG streams or through GDI HBITMAP handles. Another copies an application resource
 * into a MemoryStream.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Xps.Packaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using CMUtils;
using Point = System.Windows.Point;

namespace VelriRia
{
    public static class ImageUtils
    {
        /// <summary>
        /// Render the provided visual to a bitmap
        /// </summary>
        /// <param name="drawingVisual">Visual to render</param>
        /// <param name="width">Width of the bitmap</param>
        /// <param name="height">Height of the bitmap</param>
        /// <returns>RenderTargetBitmap instance</returns>
        public static RenderTargetBitmap RenderToBitmap(Visual drawingVisual, double width, double height, bool correctOffset = false, double dpi = 96)
        {
            // Width and height are cut to whole pixels, so 100.7 gives 100.
            var bmp = new RenderTargetBitmap((int)width, (int)height, dpi, dpi, System.Windows.Media.PixelFormats.Default);
            RenderOptions.SetBitmapScalingMode(bmp, BitmapScalingMode.HighQuality);

            // Rendering the visual directly draws it at its offset within its parent. Painting it
            // through a VisualBrush into a rectangle at the origin fills the bitmap with its
            // content instead, stretched to width by height.
            if (correctOffset)
            {
                var rec = new Rect(new System.Windows.Size(width, height));
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    var v = new VisualBrush(drawingVisual);
                    dc.DrawRectangle(v, null, rec);
                }

                bmp.Render(dv);
            }
            else
            {
                bmp.Render(drawingVisual);
            }

            // Freezing makes the bitmap read-only and usable from other threads.
            bmp.Freeze();
            return bmp;
        }
        public static RenderTargetBitmap RenderToBitmap(Visual drawingVisual, double width, double height, System.Windows.Media.PixelFormat pixelFormat, bool correctOffset = false, double dpi = 96)
        {
            var bmp = new RenderTargetBitmap((int)width, (int)height, dpi, dpi, pixelFormat);
            RenderOptions.SetBitmapScalingMode(bmp, BitmapScalingMode.HighQuality);

            if (correctOffset)
            {
                var rec = new Rect(new System.Windows.Size(width, height));
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    var v = new VisualBrush(drawingVisual);
                    dc.DrawRectangle(v, null, rec);
                }

                bmp.Render(dv);
            }
            else
            {
                bmp.Render(drawingVisual);
            }

            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file; the document and package are closed before
        /// the stream is disposed so the XPS parts are flushed to it.
        /// </summary>
        public static void RenderToXPS(Visual visual, string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                Package package = Package.Open(fs, FileMode.Create);
                XpsDocument doc = new XpsDocument(package);
                System.Windows.Xps.XpsDocumentWriter writer = XpsDocument.CreateXpsDocumentWriter(doc);
                writer.Write(visual);
                doc.Close();
                package.Close();
            }
        }
        ///<summary>
        ///Gets the previous area in which the element was rendered by its parent.
        ///</summary>
        public static Rect GetPreviousArrangeRect(UIElement element)
        {
            // Reads the non-public PreviousArrangeRect property through reflection; a null element
            // gives Rect.Empty.
            if (element == null) return Rect.Empty;

            Type type = element.GetType();
            var previousArrangeRectProperty = type.GetProperty("PreviousArrangeRect", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            Rect previousArrangeRect = (Rect)previousArrangeRectProperty.GetValue(element, null);
            return previousArrangeRect;
        }

        public static WriteableBitmap ChangeImageColor(this string image, byte[] targetColor)
        {
            // image must be a URI that Application.GetResourceStream can resolve. OnLoad decodes
            // fully at creation, and only the first frame is used.
            BitmapSource bmSource = BitmapDecoder.Create(Application.GetResourceStream(new Uri(image))
                            .Stream, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad).Frames[0];

            // Converting to Bgra32 gives 4 bytes per pixel in B, G, R, A order, which the loop
            // below depends on.
            if (bmSource.Format != System.Windows.Media.PixelFormats.Bgra32)
                bmSource = new FormatConvertedBitmap(bmSource, System.Windows.Media.PixelFormats.Bgra32, null, 0);

            WriteableBitmap wb = new WriteableBitmap(bmSource);
            unsafe
            {
                var width = wb.PixelWidth;
                var height = wb.PixelHeight;
                var stride = wb.BackBufferStride;
                var bytesPerPixel = (wb.Format.BitsPerPixel + 7) / 8;

                wb.Lock();
                byte* pBackBuffer = (byte*)wb.BackBuffer;                   //Get a pointer to the back buffer
                // i steps by BackBufferStride, which can exceed width times 4, so each row starts
                // at its true offset.
                for (int i = 0, row = 0; row < height; i += stride, row++)
                {
                    //为了加快处理速度而增加
                    for (int j = i, p = i, col = 0; col < width; p = j += bytesPerPixel, col++)
                    {
                        byte* pPixel = pBackBuffer + p;                     //Get a pointer to this pixel
                        // Every pixel with nonzero alpha becomes fully opaque targetColor, and
                        // fully transparent pixels stay as they are. targetColor is read as R, G,
                        // B and written in BGRA order: {255, 0, 0} stores 0, 0, 255, 255, opaque
                        // red.
                        if (pPixel[3] != 0)
                        {
                            pPixel[0] = targetColor[2];
                            pPixel[1] = targetColor[1];
                            pPixel[2] = targetColor[0];
                            pPixel[3] = 255;
                        }
                    }
                }
                // The dirty rectangle, marked before Unlock, covers the whole image so every
                // change is shown.
                wb.AddDirtyRect(new Int32Rect(0, 0, width, height));
                wb.Unlock();
            }

            wb.Freeze();
            return wb;
        }

        public static System.Drawing.Bitmap BitmapImage2Bitmap(System.Windows.Media.Imaging.BitmapImage bitmapImage)
        {
            try
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    BitmapEncoder enc = new PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapImage));
                    enc.Save(outStream);
                    // GDI+ needs a stream-loaded Bitmap's stream to stay open, so a copy is
                    // returned that stays valid after both usings dispose; any failure yields
                    // null.
                    using (System.Drawing.Bitmap streamBitmap = new System.Drawing.Bitmap(outStream))
                    {
                        System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(streamBitmap);

                        return bitmap;
                    }
                }
            }
            catch (Exception e)
            {
            }
            return null;
        }
        public static System.IO.MemoryStream BitmapImageToMemoryStream(System.Windows.Media.Imaging.BitmapImage bitmapImage)
        {
            try
            {
                MemoryStream outStream = new MemoryStream();
                BitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                // After Save the stream's position is at its end, so a caller must seek to 0
                // before reading; the caller also owns disposing it.
                return outStream;
            }
            catch (Exception e)
            {
            }
            return null;
        }

        public static System.Windows.Media.Imaging.BitmapSource BitmapToBitmapSource(System.Drawing.Bitmap value)
        {
            if (value == null)
            {
                return null;
            }

            System.Windows.Media.Imaging.BitmapSource bitmap = null;

            using (var subBitmap = new System.Drawing.Bitmap(value))
            {
                var hBitmap = IntPtr.Zero;
                try
                {
                    GC.AddMemoryPressure(IntPtr.Size);
                    // The HBITMAP is passed to CMWin32.DeleteObject in finally whenever one was
                    // obtained, and the memory pressure added above is removed there too. On
                    // failure, Debug.Assert reports the message and null is returned.
                    hBitmap = subBitmap.GetHbitmap();
                    bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero,
                        System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    bitmap.Freeze();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.Assert(false, ex.Message);
                }
                finally
                {
                    if (hBitmap != IntPtr.Zero)
                    {
                        CMWin32.DeleteObject(hBitmap);
                    }
                    GC.RemoveMemoryPressure(IntPtr.Size);
                }
            }
            return bitmap;
        }

        public static System.IO.MemoryStream ResourceToMemoryStream(string uri)
        {
            var iO = System.Windows.Application.GetResourceStream(new System.Uri(uri));
            var stream = new System.IO.MemoryStream();
            // After CopyTo the returned stream's position is at its end, so it must be rewound
            // before reading.
            iO.Stream.CopyTo(stream);
            return stream;
        }
    }
}
