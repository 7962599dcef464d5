/*
 * Renders Pango markup into an ARGB32 Cairo surface and returns the raw pixel bytes, not encoded
 * PNG data. It also reports the drawn text's size back through the width and height references.
 * When the class is first used, its static constructor installs a native-library resolver on the
 * Cairo, Pango and GLib binding assemblies. WriteTextToPNG then lays out, draws and byte-swaps the
 * text, and ConvertColor builds hex colours for markup.
 */
using Pango;
using Cairo;
namespace PangoExtention
{
    public static class PangoTextFormatter
    {
        // На .NET 10 нет dllmap (*.dll.config) из Mono: Windows-имена библиотек GTK# ("libcairo-2.dll",
        // "libpango-1.0-0.dll", ...) сводятся к Linux-именам ("libcairo.so.2", "libpango-1.0.so.0", ...).
        static PangoTextFormatter()
        {
            // Library names containing neither suffix pass through to NativeLibrary.Load
            // unchanged.
            System.Runtime.InteropServices.DllImportResolver resolver = (name, assembly, path) =>
                System.Runtime.InteropServices.NativeLibrary.Load(name.Replace("-0.dll", ".so.0").Replace("-2.dll", ".so.2"), assembly, path);
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(ImageSurface).Assembly, resolver);
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(Pango.Layout).Assembly, resolver);
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(GLib.Object).Assembly, resolver);
        }

        /// <summary>
        /// Создает графический поток, в котором будет прорисован текст любой сложности 
        /// с учетом переноса строк и центирования по левому/правому краю/по центру
        /// </summary>
        public static byte[] WriteTextToPNG(string text, string font, ref int width, ref int height, Alignment alignment = Alignment.Left)
        {
            int bpp = 4; //Bytes Per Pixel

            byte[] data;

            // The surface takes the incoming width and height, so the returned buffer always
            // covers this full area even when the text is smaller.
            using (ImageSurface surf = new ImageSurface(Format.Argb32, width, height))
            {

                using (Cairo.Context gfx = new Cairo.Context(surf))
                {
                    gfx.Save();
                    using (Pango.Layout pangoLayout = Pango.CairoHelper.CreateLayout(gfx))
                    {
                        // Pango measures in its own units (1024 per pixel), so the pixel sizes are
                        // scaled here; the width is what makes word wrapping break lines.
                        pangoLayout.Width = Pango.Units.FromPixels(width);
                        pangoLayout.Height = Pango.Units.FromPixels(height);

                        pangoLayout.Wrap = WrapMode.Word;
                        switch (alignment)
                        {
                            case Alignment.Left:
                                {
                                    pangoLayout.Alignment = Pango.Alignment.Left;
                                    break;
                                }
                            case Alignment.Right:
                                {
                                    pangoLayout.Alignment = Pango.Alignment.Right;
                                    break;
                                }
                            case Alignment.Center:
                                {
                                    pangoLayout.Alignment = Pango.Alignment.Center;
                                    break;
                                }
                            case Alignment.Justify:
                                {
                                    // Justify leaves Alignment at its default of left.
                                    pangoLayout.Justify = true;
                                    break;
                                }
                            default:
                                {
                                    break;
                                }
                        }
                        // With no ellipsizing, the height does not shorten the text, and text
                        // taller than the surface is clipped at its edge.
                        pangoLayout.Ellipsize = Pango.EllipsizeMode.None;
                        pangoLayout.FontDescription = Pango.FontDescription.FromString(font);
                        // The text is parsed as markup, so a literal "<" or "&" must be escaped by
                        // the caller.
                        pangoLayout.SetMarkup(text);
                        Pango.CairoHelper.ShowLayout(gfx, pangoLayout);
                        // Replaces the caller's width and height with the pixel extent of the
                        // laid-out text.
                        pangoLayout.GetPixelSize(out width, out height);
                    }
                }
                data = surf.Data;
            }

            // Cairo ARGB32 stores native-endian 32-bit pixels, which are B,G,R,A bytes on
            // little-endian machines; swapping bytes 0 and 2 gives R,G,B,A.
            for (int i = 0; i < data.Length; i += bpp)
            {
                byte swap = data[i];
                data[i] = data[i + 2];
                data[i + 2] = swap;
            }
            return data;
        }

        /// <summary>
        /// For example, (255, 128, 0) gives "#ff8000", which markup accepts as a colour value.
        /// </summary>
        public static string ConvertColor(byte r, byte g, byte b)
        {
            return string.Format("#{0:x2}{1:x2}{2:x2}", r, g, b);
        }
    }
}
