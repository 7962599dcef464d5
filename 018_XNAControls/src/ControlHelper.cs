/*
 * Lays out text measured with an XNA SpriteFont, inverts colours, and slices rectangles into the
 * pieces used to stretch atlas images, such as nine-patch and three-part layouts. Text helpers
 * wrap text greedily by measured width, indent each line with spaces so the lines sit centred, or
 * cut text short with an ellipsis. The only shared state is three font lists, one per style.
 * CreateFontWrapperList fills them and sorts them from largest to smallest size. It must run
 * before GetMatchedFont or GetFontWrapper, because both of those search only these lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Text;


namespace XNA.Controls
{
    public static class ControlHelper
    {
        /// <summary>
        /// One list per font style. After CreateFontWrapperList they are sorted by descending Size,
        /// so FirstOrDefault(x =&gt; x.Size &lt;= n) returns the largest size that does not exceed
        /// n.
        /// </summary>
        private static readonly List<FontWrapper> _fontWrappersPlane;
        private static readonly List<FontWrapper> _fontWrappersBold;
        private static readonly List<FontWrapper> _fontWrappersSemibold;

        static ControlHelper()
        {
            _fontWrappersPlane = new List<FontWrapper>();
            _fontWrappersBold = new List<FontWrapper>();
            _fontWrappersSemibold = new List<FontWrapper>();
        }


        /// <summary>
        /// Выравнивает текст по центру.
        /// </summary>
        /// <param name="text">Текст.</param>
        /// <param name="font">Шрифт, которым написан этот текст.</param>
        /// <returns>Возвращает измененный текст.</returns>
        public static string TextCentering(
            string text,
            SpriteFont font,
            out Vector2 textSize)
        {
            // Leading whitespace is trimmed from each line so that any earlier padding is
            // replaced, not added to. The target width, however, comes from measuring the
            // untrimmed text.
            var textArray = text.Split('\n').Select(x => x.TrimStart()).ToArray();

            // The whole block's measured width is the width every line is centred against. The
            // caller also receives it through textSize.
            textSize = font.MeasureString(text);
            var needAddedSpaces = new int[textArray.Length];
            // Длина одного пробела.
            var spaceLength = font.MeasureString(" ").X;
            for (var i = 0; i < textArray.Length; i++)
            {
                // Длина отдельного предложения.
                var xLenght = font.MeasureString(textArray[i]).X;
                // Worked example: block width 100, line width 60, space width 5 gives (100 - 60) /
                // 2 / 5 = 4 leading spaces. Lines as wide as the block get no spaces.
                if (xLenght < textSize.X)
                    needAddedSpaces[i] = (int) Math.Round((textSize.X - xLenght) / 2 / spaceLength,
                        MidpointRounding.AwayFromZero);
            }
            var buildString = new string[textArray.Length];
            for (var i = 0; i < textArray.Length; i++)
            {
                // Если правая границы строки и левая сильно разнятся, то добавляем пробелы.
                buildString[i] = new string(' ', needAddedSpaces[i]) + textArray[i];
            }
            return string.Join("\n", buildString);
        }

        /// <summary>
        /// Centres every line of every entry against the single widest line found across all
        /// entries, and rewrites the array in place. It returns that width together with the
        /// tallest entry's measured height, truncated to int.
        /// </summary>
        public static Vector2 TextCentering(string[] text, SpriteFont font)
        {
            var allSubs = new List<string>();
            for (byte i = 0; i < text.Length; i++)
            {
                allSubs.AddRange(text[i].Split('\n'));
            }

            // Each Split returns at least one element, so this sequence is empty only when text
            // has no entries; in that case Max throws InvalidOperationException.
            var maxWidth = allSubs.Max(x => font.MeasureString(x).X);
            var maxHeight = 0;

            var spaceLength = font.MeasureString(" ").X;
            for (var i = 0; i < text.Length; i++)
            {
                var strings = text[i].Split('\n');
                
                for (byte j = 0; j < strings.Length; j++)
                {
                    var width = font.MeasureString(strings[j]).X;
                    if (width < maxWidth)
                    {
                        // Same count as the other overload: half the gap, divided by the width of
                        // one space and rounded away from zero.
                        var needAddedSpaces =
                            (short) Math.Round((maxWidth - width) / 2 / spaceLength, MidpointRounding.AwayFromZero);

                        var sb = new StringBuilder();
                        for (short space = 0; space < needAddedSpaces; space++)
                        {
                            sb.Append(' ');

                            //Это проверяет особые случаи, при которых maxWidth не делится на 2
                            if ((Math.Abs(font.MeasureString(sb.ToString()).X - maxWidth + width) / 2 <= spaceLength))
                            {
                                break;
                            }
                        }
                        sb.Append(strings[j]);

                        strings[j] = sb.ToString();
                    }
                }
                text[i] = string.Join("\n", strings);
                // The height is measured after padding and rejoining, so it covers all lines of
                // this entry.
                var height = ((int) font.MeasureString(text[i]).Y);
                if (height > maxHeight) maxHeight = height;
            }
            return new Vector2(maxWidth, maxHeight);
        }


        /// <summary>
        /// Form text block
        /// </summary>
        public static string TextBlockLeftAlign(this string source, int maxLength, SpriteFont font)
        {
            // Wraps each paragraph, split on '\n', word by word, breaking on single spaces. A word
            // is added to the current line only while the measured width stays strictly below
            // maxLength. Otherwise the line is flushed and the word starts the next one. A single
            // word wider than maxLength is never split and ends up alone on a line.
            var resultText = new StringBuilder(1000);
            var lines = source.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var words = lines[i].Split(' ');
                var text = words[0];
                for (var j = 1; j < words.Length; j++)
                {
                    // The test measures the candidate line including the joining space, so a
                    // line's final width is always below maxLength unless it holds one oversized
                    // word.
                    if (font.MeasureString(text + ' ' + words[j]).X < maxLength)
                    {
                        text += ' ' + words[j];
                    }
                    else
                    {
                        // The finished line goes to the output, and the word that did not fit
                        // becomes the start of the next line.
                        resultText.Append(text);
                        text = string.Empty;

                        if (j <= words.Length - 1)
                        {
                            resultText.Append("\n");
                            text = words[j];                            
                        }
                    }
                }
                // Whatever is still being built when the paragraph's words run out becomes the
                // paragraph's last line.
                if (!string.IsNullOrEmpty(text))
                    resultText.Append(text);

                // Restores the source line breaks between paragraphs, empty lines included, without
                // doubling a break that wrapping already added.
                if(i < lines.Length - 1 && (lines[i].Length == 0 || resultText.Length == 0 || resultText[resultText.Length - 1] != '\n'))
                    resultText.Append('\n');
            }
           

            return resultText.ToString();
        }

        /// <summary>
        /// Форматирует блок текста так, чтобы правая граница тоже была ровной, для этого ставит дефис, 
        /// когда часть слова переходит на след. строку.
        /// </summary>
        public static string TextBlockLeftAlignWithHyphens(string source, int maxLength, SpriteFont font)
        {
            // Only spaces are treated as separators, so any '\n' in source stays inside a word.
            // The first pass wraps greedily exactly as TextBlockLeftAlign does, collecting lines
            // into a list.
            var words = source.ToString().Split(' ');

            var source2 = words[0];
            var lines = new List<string>();

            for (int i = 1; i < words.Length; i++)
            {
                if (font.MeasureString(source2 + ' ' + words[i]).X < maxLength)
                {
                    source2 += ' ' + words[i];
                }
                else
                {
                    lines.Add(source2);
                    source2 = string.Empty;

                    if (i <= words.Length - 1)
                    {
                        source2 = words[i];
                    }
                }
            }

            if (!string.IsNullOrEmpty(source2))
                lines.Add(source2);

            // The second pass handles lines still wider than maxLength, which only happens when a
            // single word was too long.
            for (int i = 0; i < lines.Count; i++)
            {
                if (font.MeasureString(lines[i]).X > maxLength)
                {
                    var temp = "";
                    //выставляем дефиса
                    for (int j = 2; j < lines[i].Length; j++)
                        if (font.MeasureString(lines[i].Substring(0, j)).X > maxLength)
                        {
                            // The cut keeps the j - 1 characters that still fit and adds a hyphen.
                            // That makes lines[i] exactly j characters long, so the loop condition
                            // j < Length fails on the next step and only the first overflow point
                            // is used. Example: if the 7-character prefix is the first one too
                            // wide, the line becomes the first 6 characters plus "-".
                            temp = lines[i].Substring(j - 1);
                            lines[i] = lines[i].Substring(0, j - 1) + "-";
                        }
                    // The remainder is inserted right after the current line, so the next
                    // iteration measures it and hyphenates it again if it is still too wide.
                    lines.Insert(i + 1, temp);
                }
            }

            return string.Join("\n", lines);
        }
        /// <summary>
        /// Инвертирует цвет.
        /// </summary>
        /// <param name="color">Текущий цвет.</param>
        /// <returns>Возвращает инверсию текущего цвета.</returns>
        public static Color GetInverse(Color color)
        {
            // White is special-cased to a fixed dark colour instead of going through the channel
            // formula.
            if (color == Color.White)
            {
                return Color.DarkSlateGray;
            }
            var R = color.R;
            var G = color.G;
            var B = color.B;
            // Each channel becomes |c - 215|: 0 becomes 215, 200 becomes 15, and 255 becomes 40.
            // Alpha is kept unchanged.
            return new Color(Math.Abs(R + 40 - 255),
                Math.Abs(G + 40 - 255),
                Math.Abs(B + 40 - 255),
                color.A);
        }

        /// <summary>
        /// Разделяет прямоугольник на 9 частей.
        /// </summary>
        /// <param name="cornerSize">Размер углы.</param>
        /// <returns>Возвращает массив прямоугольников.</returns>
        public static Rectangle[] SpliteRect3x3(
            Rectangle rectSource,
            int cornerSize)
        {
            // Order is row by row: 0-2 top, 3-5 middle, 6-8 bottom. Example: Rect(10, 20, 100, 50)
            // with corner 8 gives [0] = (10, 20, 8, 8), [1] = (18, 20, 84, 8), [4] = (18, 28, 84,
            // 34) and [8] = (102, 62, 8, 8). Width and height must be at least 2 * cornerSize, or
            // the edge and centre pieces get negative sizes.
            var rects = new Rectangle[9];
            rects[0] = new Rectangle(rectSource.X,
                rectSource.Y,
                cornerSize,
                cornerSize);
            rects[1] = new Rectangle(rectSource.X + cornerSize,
                rectSource.Y,
                rectSource.Width - (cornerSize * 2),
                cornerSize);
            rects[2] = new Rectangle(rectSource.X + rectSource.Width - cornerSize,
                rectSource.Y,
                cornerSize,
                cornerSize);

            rects[3] = new Rectangle(rectSource.X,
                rectSource.Y + cornerSize,
                cornerSize,
                rectSource.Height - (cornerSize * 2));
            rects[4] = new Rectangle(rectSource.X + cornerSize,
                rectSource.Y + cornerSize,
                rectSource.Width - (cornerSize * 2),
                rectSource.Height - (cornerSize * 2));
            rects[5] = new Rectangle(rectSource.X + rectSource.Width - cornerSize,
                rectSource.Y + cornerSize,
                cornerSize,
                rectSource.Height - (cornerSize * 2));

            rects[6] = new Rectangle(rectSource.X,
                rectSource.Y + rectSource.Height - cornerSize,
                cornerSize,
                cornerSize);
            rects[7] = new Rectangle(rectSource.X + cornerSize,
                rectSource.Y + rectSource.Height - cornerSize,
                rectSource.Width - (cornerSize * 2),
                cornerSize);
            rects[8] = new Rectangle(rectSource.X + rectSource.Width - cornerSize,
                rectSource.Y + rectSource.Height - cornerSize,
                cornerSize,
                cornerSize);
            return rects;
        }

        public static Rectangle[] SpliteRect313Source(
            Rectangle rectSource,
            int cornerSize)
        {
            // Seven pieces: three along the top (corner, edge, corner), one centre, and three
            // along the bottom. The side strips between the corners are not included.
            var rects = new Rectangle[7];
            rects[0] = new Rectangle(rectSource.X,
                rectSource.Y,
                cornerSize,
                cornerSize);
            rects[1] = new Rectangle(rectSource.X + cornerSize,
                rectSource.Y,
                rectSource.Width - (cornerSize * 2),
                cornerSize);
            rects[2] = new Rectangle(rectSource.X + rectSource.Width - cornerSize,
                rectSource.Y,
                cornerSize,
                cornerSize);
            // The centre piece is inset by cornerSize on both sides, so it covers only the inner
            // area.
            rects[3] = new Rectangle(rectSource.X + cornerSize,
                rectSource.Y + cornerSize,
                rectSource.Width - (cornerSize * 2),
                rectSource.Height - (cornerSize * 2));
            rects[4] = new Rectangle(rectSource.X,
                rectSource.Y + rectSource.Height - cornerSize,
                cornerSize,
                cornerSize);
            rects[5] = new Rectangle(rectSource.X + cornerSize,
                rectSource.Y + rectSource.Height - cornerSize,
                rectSource.Width - (cornerSize * 2),
                cornerSize);
            rects[6] = new Rectangle(rectSource.X + rectSource.Width - cornerSize,
                rectSource.Y + rectSource.Height - cornerSize,
                cornerSize,
                cornerSize);
            return rects;
        }

        public static Rectangle[] SpliteRect313Destination(
           Rectangle rectSource,
           int cornerSize)
        {
            // Same seven-piece layout and index order as SpliteRect313Source, so each destination
            // pairs with the source slice at the same index. The only difference is the middle
            // piece.
            var rects = new Rectangle[7];
            rects[0] = new Rectangle(rectSource.X,
                rectSource.Y,
                cornerSize,
                cornerSize);
            rects[1] = new Rectangle(rectSource.X + cornerSize,
                rectSource.Y,
                rectSource.Width - (cornerSize * 2),
                cornerSize);
            rects[2] = new Rectangle(rectSource.X + rectSource.Width - cornerSize,
                rectSource.Y,
                cornerSize,
                cornerSize);
            // The middle band spans the full width here, so the inset centre slice is stretched
            // across the side strips as well.
            rects[3] = new Rectangle(rectSource.X,
                rectSource.Y + cornerSize,
                rectSource.Width,
                rectSource.Height - (cornerSize * 2));
            rects[4] = new Rectangle(rectSource.X,
                rectSource.Y + rectSource.Height - cornerSize,
                cornerSize,
                cornerSize);
            rects[5] = new Rectangle(rectSource.X + cornerSize,
                rectSource.Y + rectSource.Height - cornerSize,
                rectSource.Width - (cornerSize * 2),
                cornerSize);
            rects[6] = new Rectangle(rectSource.X + rectSource.Width - cornerSize,
                rectSource.Y + rectSource.Height - cornerSize,
                cornerSize,
                cornerSize);
            return rects;
        }

        /// <summary>
        /// Разделяет прямоугольник на 3 прямоугольника.
        /// </summary>
        /// <returns>Возвращает массив прямоугольников,
        /// в которые вписывается фрактура.</returns>
        public static Rectangle[] SpliteRect1x3(Rectangle rectSource, int edgeLength)
        {
            // Stacks three full-width bands: a top band edgeLength tall, a middle band of Height -
            // 2 * edgeLength, and a bottom band edgeLength tall.
            var rects = new Rectangle[3];
            rects[0] = new Rectangle(rectSource.X,
                rectSource.Y,
                rectSource.Width,
                edgeLength);
            rects[1] = new Rectangle(rectSource.X,
                rectSource.Y + edgeLength,
                rectSource.Width,
                rectSource.Height - (edgeLength * 2));
            rects[2] = new Rectangle(rectSource.X,
                rectSource.Y + rectSource.Height - edgeLength, rectSource.Width, edgeLength);
            return rects;
        }

        /// <summary>
        /// Разделяет прямоугольник на 3 прямоугольника.
        /// </summary>
        /// <returns>Возвращает массив прямоугольников,
        /// в которые вписывается фрактура.</returns>
        public static Rectangle[] SpliteRect3x1(Rectangle rectSource, int edgeLength)
        {
            // Splits side by side into three full-height pieces: a left strip edgeLength wide, a
            // middle of Width - 2 * edgeLength, and a right strip.
            var rects = new Rectangle[3];
            rects[0] = new Rectangle(rectSource.X,
                rectSource.Y,
                edgeLength,
                rectSource.Height);
            rects[1] = new Rectangle(rectSource.X + edgeLength,
                rectSource.Y,
                rectSource.Width - (edgeLength * 2),
                rectSource.Height);
            rects[2] = new Rectangle(rectSource.X + rectSource.Width - edgeLength,
                rectSource.Y,
                edgeLength,
                rectSource.Height);
            return rects;
        }

        public static void CreateFontWrapperList()
        {
            // Entries are appended without clearing the lists, so a second call would add every
            // font again.
            var fonts = LoaderTextureFont.GetFonts();
            foreach (var pair in fonts)
            {
                // The size comes from the key's last two characters. "Title24" gives 24, and keys
                // whose last two characters do not parse as an int are skipped. A key shorter than
                // two characters makes Substring throw.
                var key = pair.Key.Substring(pair.Key.Length - 2, 2);
                var value = pair.Value;
                if (!int.TryParse(key, out var size))
                    continue;
                
                // "SemiBold" is tested before "Bold" because it contains "Bold". Swapping the
                // checks would file semibold fonts as bold. Both tests are case-sensitive.
                if (pair.Key.Contains("SemiBold"))
                    _fontWrappersSemibold.Add(new FontWrapper() {Font = value, Style = FontStyle.Semibold, Size = size});
                else if (pair.Key.Contains("Bold"))
                    _fontWrappersBold.Add(new FontWrapper() {Font = value, Style = FontStyle.Bold, Size = size});
                else
                    _fontWrappersPlane.Add(new FontWrapper() {Font = value, Style = FontStyle.Plane, Size = size});
            }
            
            // Descending order (y - x) is what lets the lookups take the first entry at or below a
            // requested size.
            _fontWrappersPlane.Sort((FontWrapper x, FontWrapper y) =>  y.Size - x.Size);
            _fontWrappersSemibold.Sort((FontWrapper x, FontWrapper y) =>  y.Size - x.Size);
            _fontWrappersBold.Sort((FontWrapper x, FontWrapper y) =>  y.Size - x.Size);
        }

        public static bool GetMatchedFont(string text, int fontSize, int spaceLength, FontStyle style, out SpriteFont recognizedFont)
        {
            // Any style other than Bold or Semibold uses the plain list.
            List<FontWrapper> fontWrappers = style switch
            {
                FontStyle.Bold => _fontWrappersBold,
                FontStyle.Semibold => _fontWrappersSemibold,
                _ => _fontWrappersPlane
            };

            // Empty text skips the fitting loop. It returns the largest font not above fontSize,
            // or null when every font is larger, and reports success either way.
            if (string.IsNullOrEmpty(text))
            {
                var tmp = fontWrappers.FirstOrDefault(x => x.Size <= fontSize);
                recognizedFont = tmp?.Font;
                return true;
            }

            // Min throws if the chosen list is empty, for example when CreateFontWrapperList has
            // not run.
            var minFontSize = fontWrappers.Min(x => x.Size);
            FontWrapper single;
            do
            {
                // spaceLength is compared with the measured text width, so it acts as the
                // available width. The loop leaves only through the break or the return below.
                single = fontWrappers.FirstOrDefault(x => x.Size <= fontSize);
                if (single == null)
                {
                    // If the requested size drops below every available size, the smallest font is
                    // returned with false, meaning the text may still overflow.
                    recognizedFont = fontWrappers.Last(x => x.Size == minFontSize).Font;
                    return false;
                }
                if (single.Font.MeasureString(text).X <= spaceLength)
                {
                    break;
                }
                // Each retry asks for two sizes below the one that failed. With sizes 24, 18, 14
                // and 12 and a request of 20: 18 is too wide, so 16 is asked and 14 is picked. If
                // 14 fits, it is returned with true. A size exactly one below a rejected size is
                // skipped.
                fontSize = single.Size - 2;
            } while (single.Size >= minFontSize);

            recognizedFont = single.Font;
            return true;
        }

        public static FontWrapper GetFontWrapper(SpriteFont font)
        {
            // Lists are searched in the order bold, plain, semibold. The result is null when the
            // font is in none of them. SingleOrDefault throws if the same font object appears
            // twice within one list.
            var wrapper = _fontWrappersBold.SingleOrDefault(x => x.Font == font)
                ?? _fontWrappersPlane.SingleOrDefault(x => x.Font == font)
                ?? _fontWrappersSemibold.SingleOrDefault(x => x.Font == font);
            return wrapper;
        }

        public static string ReduceText(string text, SpriteFont font, int width)
        {
            // The ellipsis width is reserved up front, so the kept characters plus "..." fit the
            // original width. Example: width 100 with "..." measuring 12 leaves 88 for the text.
            width -= (int)font.MeasureString("...").X;

            var builder = new StringBuilder(text.Length + 2);
            foreach (var ch in text)
            {
                // The first six characters are always kept regardless of width, because the width
                // check runs only once the builder holds more than five.
                if (builder.Length > 5 && (int)font.MeasureString(builder + ch.ToString()).X > width)
                {
                    return builder.Append("...").ToString();
                }
                builder.Append(ch);
            }
            // Text that fits entirely is returned without an ellipsis.
            return builder.ToString();
        }
    }
}
