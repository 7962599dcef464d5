using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace Terminal.Providers.Hardware.Printer
{

    // Черно-белое изображение с размером 384 x 32 пикселей в битмапфайл
    // Увеличить количество символов в строке принтера была проблема
    // Решение написать свой класс для изготовления растровых изображений так как Arial это пропорциональный шрифт
    // ширина и высота трафарета символа для Arial это соотношение следующее 2:3,2
    // Ширина порядка 16 для Arial, FontSize - 20px, высота трафарета порядка 32px
    public static class BitmapGenerator
    {
        private const string _fonName = @"Arial";

        #region Формирует массив байт для печати битмапа

        public static byte[] BitmapToByteArray(Bitmap bitmap)
        {
            // LockBits requests 1bpp, so the returned bytes hold eight pixels per byte, with the
            // most significant bit first.
            BitmapData data = bitmap.LockBits(new Rectangle(new Point(), bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed);
            // The buffer is Stride times Height bytes, so each row includes padding up to a 4-byte
            // boundary; with a 384-pixel width, a row is 48 bytes of pixels and no padding.
            int bytes = data.Stride * bitmap.Height;
            var rgbValues = new byte[bytes];
            Marshal.Copy(data.Scan0, rgbValues, 0, bytes);
            // Unlock only after copying, because Scan0 is valid only while the bits are locked.
            bitmap.UnlockBits(data);
            return rgbValues;
        }

        #endregion

        #region Формирует Bitmap заданного формата "src = origin"

        public static Bitmap ConvertToMonochrome(Bitmap bitmap)
        {
            // создаем чёрно-белую битовую структуру и блокируем её
            Bitmap bmp = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format1bppIndexed);
            // The lock uses the source's size, so both images must have the same dimensions, which
            // the constructor above guarantees.
            BitmapData bData = bmp.LockBits(new Rectangle(new Point(), bitmap.Size), ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);

            // проходим исходную картинку построчно
            for (Int32 y = 0; y < bitmap.Height; y++)
            {
                // создаём строку с размером в байтах, округлённым вверх до целого байта
                Byte[] line = new Byte[(bitmap.Width + 7) / 8];

                for (Int32 x = 0; x < bitmap.Width; x++)
                {
                    // закрашиваем только светлые пиксели
                    if (bitmap.GetPixel(x, y).GetBrightness() >= 0.5) // "GetBrightness" == 0.0 для Black
                        line[x / 8] |= (Byte)(0x80 >> x % 8);
                }

                // сохраняем строку в битовое изображение
                Marshal.Copy(line, 0, IntPtr.Add(bData.Scan0, bData.Stride * y), line.Length);
            }

            bmp.UnlockBits(bData);
            return bmp;
        }

        #endregion

        #region Формирует Bitmap заданного формата

        private static void DrawString(Graphics graphics, int fontSize,
                                                          string drawString,
                                                          RectangleF layotRect,
                                                          StringAlignment alignment
                                                        )
        {
            StringFormat sFormat = new StringFormat();
            sFormat.Alignment = alignment;

            graphics.DrawString(drawString, new Font(_fonName, fontSize), Brushes.White, layotRect, sFormat);
        }


        // изображение с правильным текстом
        private static void DrawText(Graphics graphics, string text, Size imageSize, int fontSize)
        {
            DrawString(graphics, fontSize, text, new RectangleF(0, 0, imageSize.Width, imageSize.Height),
                                                    StringAlignment.Near
                      );
        }


        // Создать битовую карту указанного размера с указанным текстом и размером шрифта
        public static Bitmap GenerateImage(string text, Size size, int fontSize)
        {
            Bitmap res = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);

            using (Graphics graph = Graphics.FromImage(res))
            {
                // The black background becomes the zero bits after conversion, so only the white
                // text remains set.
                graph.FillRectangle(Brushes.Black, 0, 0, res.Width, res.Height); // сначала зальем изображение черным цветом
                // Hinting without antialiasing keeps glyph edges pure black or white, so the 0.5
                // brightness threshold does not erode or thicken them.
                graph.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                BitmapGenerator.DrawText(graph, text, res.Size, fontSize);
            }
            return res;
        }

        // Ширина порядка 16 для Arial, FontSize - 20px, высота трафарета порядка 32px
        public static int GetMinImageHeight(string text, int fontSize, int widthImage)
        {
            // The square bitmap only supplies a Graphics to measure with, and its height does not
            // limit the result.
            Bitmap skechImage = new Bitmap(widthImage, widthImage, PixelFormat.Format24bppRgb);
            SizeF mainSizeF = Graphics.FromImage(skechImage).MeasureString(text, new Font(_fonName, fontSize));
            // Truncating to int can cut a fraction of a pixel off the last line.
            return (int)mainSizeF.Height;
        }

        #endregion
    }
}
