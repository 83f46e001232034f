/*
 * Draws one image onto a single PDF page sized from the image's aspect ratio, saves the PDF, and
 * then deletes the image if asked.
 */
using System;
using System.IO;

using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace SmartReportService
{
    public class PdfHelper
    {
        /// <summary>
        /// Writes the image as one PDF page of the given width in points, the height kept in proportion
        /// </summary>
        public void SaveImageAsPdf(string imagePath, string pdfPath, int width, bool deleteImage)
        {
            using (PdfDocument document = new PdfDocument())
            {
                using (XImage image = XImage.FromFile(imagePath))
                {
                    PdfPage page = document.AddPage();
                    page.Width = width;
                    // The cast makes the division floating-point: width 595 with a 1000×1414-pixel
                    // image gives 595 * 1414 / 1000.0 = 841.33 points.
                    page.Height = width * image.PixelHeight / (double)image.PixelWidth;
                    using (XGraphics graphics = XGraphics.FromPdfPage(page))
                    {
                        graphics.DrawImage(image, 0, 0, page.Width, page.Height);
                    }
                }
                document.Save(pdfPath);
            }
            // The deletion runs only after the image is disposed and the PDF is saved, so if Save
            // throws, the image is kept.
            if (deleteImage)
            {
                File.Delete(imagePath);
            }
        }
    }
}
