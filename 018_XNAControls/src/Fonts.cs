/*
 * Holds one shared SpriteFont per named font, each fetched by Init through
 * LoaderTextureFont.RequestFont with a key spelled the same as the property it fills. The static
 * constructor calls Init, so the runtime requests the whole set the first time any member of Fonts
 * is touched, and every property has been assigned before that first access returns. The setters
 * are internal, so code outside this assembly can only read the fonts. Code inside the assembly
 * can replace one by assigning it directly, or call Init again to request the whole set anew.
 */
using Microsoft.Xna.Framework.Graphics;
namespace XNA.Controls
{
    /// <summary>
    /// Static, so there is exactly one set of font references per process, shared by every caller
    /// that reads these properties.
    /// </summary>
    public static class Fonts
    {
        /// <summary>
        /// The runtime runs this once, before the first access to any static member; if any
        /// RequestFont call throws here, the exception surfaces as a TypeInitializationException
        /// and every later access to Fonts fails too, not only the property whose font could not be
        /// obtained.
        /// </summary>
        static Fonts()
        {
            // Init is internal, so it can also be called later to request every font again; that
            // reassigns the properties, while references that callers already copied out keep
            // pointing at the earlier objects.
            Init();
        }

        #region Properties

        /// <summary>
        /// The only entry without a number suffix, so there is a single instance of it rather than
        /// a series.
        /// </summary>
        public static SpriteFont ComicSans { get; internal set; }
        /// <summary>
        /// Regular series of 21 entries whose suffix runs 10 to 20 in steps of 1, then 22 to 30 in
        /// steps of 2, 33 to 39 in steps of 3, and 43 and 47 in steps of 4; the Bold and SemiBold
        /// series repeat the same 21 suffixes, so with ComicSans there are 64 properties.
        /// </summary>
        public static SpriteFont OpenSans10 { get; internal set; }
        public static SpriteFont OpenSans11 { get; internal set; }
        public static SpriteFont OpenSans12 { get; internal set; }
        public static SpriteFont OpenSans13 { get; internal set; }
        public static SpriteFont OpenSans14 { get; internal set; }
        public static SpriteFont OpenSans15 { get; internal set; }
        public static SpriteFont OpenSans16 { get; internal set; }
        public static SpriteFont OpenSans17 { get; internal set; }
        public static SpriteFont OpenSans18 { get; internal set; }
        public static SpriteFont OpenSans19 { get; internal set; }
        public static SpriteFont OpenSans20 { get; internal set; }
        public static SpriteFont OpenSans22 { get; internal set; }
        public static SpriteFont OpenSans24 { get; internal set; }
        public static SpriteFont OpenSans26 { get; internal set; }
        public static SpriteFont OpenSans28 { get; internal set; }
        public static SpriteFont OpenSans30 { get; internal set; }
        public static SpriteFont OpenSans33 { get; internal set; }
        public static SpriteFont OpenSans36 { get; internal set; }
        public static SpriteFont OpenSans39 { get; internal set; }
        public static SpriteFont OpenSans43 { get; internal set; }
        public static SpriteFont OpenSans47 { get; internal set; }
        /// <summary>
        /// Bold series, using the same suffix list as the regular series; adding a size means
        /// adding a property here and a matching RequestFont line in Init, otherwise the new
        /// property keeps its default null.
        /// </summary>
        public static SpriteFont OpenSansBold10 { get; internal set; }
        public static SpriteFont OpenSansBold11 { get; internal set; }
        public static SpriteFont OpenSansBold12 { get; internal set; }
        public static SpriteFont OpenSansBold13 { get; internal set; }
        public static SpriteFont OpenSansBold14 { get; internal set; }
        public static SpriteFont OpenSansBold15 { get; internal set; }
        public static SpriteFont OpenSansBold16 { get; internal set; }
        public static SpriteFont OpenSansBold17 { get; internal set; }
        public static SpriteFont OpenSansBold18 { get; internal set; }
        public static SpriteFont OpenSansBold19 { get; internal set; }
        public static SpriteFont OpenSansBold20 { get; internal set; }
        public static SpriteFont OpenSansBold22 { get; internal set; }
        public static SpriteFont OpenSansBold24 { get; internal set; }
        public static SpriteFont OpenSansBold26 { get; internal set; }
        public static SpriteFont OpenSansBold28 { get; internal set; }
        public static SpriteFont OpenSansBold30 { get; internal set; }
        public static SpriteFont OpenSansBold33 { get; internal set; }
        public static SpriteFont OpenSansBold36 { get; internal set; }
        public static SpriteFont OpenSansBold39 { get; internal set; }
        public static SpriteFont OpenSansBold43 { get; internal set; }
        public static SpriteFont OpenSansBold47 { get; internal set; }
        /// <summary>
        /// SemiBold series, again with the same 21 suffixes; keep this list, the Bold list and the
        /// regular list in step so that callers can pick any weight at any listed size.
        /// </summary>
        public static SpriteFont OpenSansSemiBold10 { get; internal set; }
        public static SpriteFont OpenSansSemiBold11 { get; internal set; }
        public static SpriteFont OpenSansSemiBold12 { get; internal set; }
        public static SpriteFont OpenSansSemiBold13 { get; internal set; }
        public static SpriteFont OpenSansSemiBold14 { get; internal set; }
        public static SpriteFont OpenSansSemiBold15 { get; internal set; }
        public static SpriteFont OpenSansSemiBold16 { get; internal set; }
        public static SpriteFont OpenSansSemiBold17 { get; internal set; }
        public static SpriteFont OpenSansSemiBold18 { get; internal set; }
        public static SpriteFont OpenSansSemiBold19 { get; internal set; }
        public static SpriteFont OpenSansSemiBold20 { get; internal set; }
        public static SpriteFont OpenSansSemiBold22 { get; internal set; }
        public static SpriteFont OpenSansSemiBold24 { get; internal set; }
        public static SpriteFont OpenSansSemiBold26 { get; internal set; }
        public static SpriteFont OpenSansSemiBold28 { get; internal set; }
        public static SpriteFont OpenSansSemiBold30 { get; internal set; }
        public static SpriteFont OpenSansSemiBold33 { get; internal set; }
        public static SpriteFont OpenSansSemiBold36 { get; internal set; }
        public static SpriteFont OpenSansSemiBold39 { get; internal set; }
        public static SpriteFont OpenSansSemiBold43 { get; internal set; }
        public static SpriteFont OpenSansSemiBold47 { get; internal set; }
        #endregion
        /// <summary>
        /// Assigns the properties in the order they are declared, with one RequestFont call each
        /// and no checks on the result; the keys are plain strings, so a mistyped key is not caught
        /// at compile time and the property simply receives whatever RequestFont returns for that
        /// key.
        /// </summary>
        internal static void Init()
        {
            // Assigned first, so if this call throws, Init stops before any Open Sans property is
            // set and all of them stay as they were.
            ComicSans = LoaderTextureFont.RequestFont("ComicSans");
            OpenSans10 = LoaderTextureFont.RequestFont("OpenSans10");
            OpenSans11 = LoaderTextureFont.RequestFont("OpenSans11");
            OpenSans12 = LoaderTextureFont.RequestFont("OpenSans12");
            OpenSans13 = LoaderTextureFont.RequestFont("OpenSans13");
            OpenSans14 = LoaderTextureFont.RequestFont("OpenSans14");
            OpenSans15 = LoaderTextureFont.RequestFont("OpenSans15");
            OpenSans16 = LoaderTextureFont.RequestFont("OpenSans16");
            OpenSans17 = LoaderTextureFont.RequestFont("OpenSans17");
            OpenSans18 = LoaderTextureFont.RequestFont("OpenSans18");
            OpenSans19 = LoaderTextureFont.RequestFont("OpenSans19");
            OpenSans20 = LoaderTextureFont.RequestFont("OpenSans20");
            OpenSans22 = LoaderTextureFont.RequestFont("OpenSans22");
            OpenSans24 = LoaderTextureFont.RequestFont("OpenSans24");
            OpenSans26 = LoaderTextureFont.RequestFont("OpenSans26");
            OpenSans28 = LoaderTextureFont.RequestFont("OpenSans28");
            OpenSans30 = LoaderTextureFont.RequestFont("OpenSans30");
            OpenSans33 = LoaderTextureFont.RequestFont("OpenSans33");
            OpenSans36 = LoaderTextureFont.RequestFont("OpenSans36");
            OpenSans39 = LoaderTextureFont.RequestFont("OpenSans39");
            OpenSans43 = LoaderTextureFont.RequestFont("OpenSans43");
            OpenSans47 = LoaderTextureFont.RequestFont("OpenSans47");
            // Bold keys place Bold between OpenSans and the number, matching the property names
            // exactly; a renamed property needs its key string changed here as well.
            OpenSansBold10 = LoaderTextureFont.RequestFont("OpenSansBold10");
            OpenSansBold11 = LoaderTextureFont.RequestFont("OpenSansBold11");
            OpenSansBold12 = LoaderTextureFont.RequestFont("OpenSansBold12");
            OpenSansBold13 = LoaderTextureFont.RequestFont("OpenSansBold13");
            OpenSansBold14 = LoaderTextureFont.RequestFont("OpenSansBold14");
            OpenSansBold15 = LoaderTextureFont.RequestFont("OpenSansBold15");
            OpenSansBold16 = LoaderTextureFont.RequestFont("OpenSansBold16");
            OpenSansBold17 = LoaderTextureFont.RequestFont("OpenSansBold17");
            OpenSansBold18 = LoaderTextureFont.RequestFont("OpenSansBold18");
            OpenSansBold19 = LoaderTextureFont.RequestFont("OpenSansBold19");
            OpenSansBold20 = LoaderTextureFont.RequestFont("OpenSansBold20");
            OpenSansBold22 = LoaderTextureFont.RequestFont("OpenSansBold22");
            OpenSansBold24 = LoaderTextureFont.RequestFont("OpenSansBold24");
            OpenSansBold26 = LoaderTextureFont.RequestFont("OpenSansBold26");
            OpenSansBold28 = LoaderTextureFont.RequestFont("OpenSansBold28");
            OpenSansBold30 = LoaderTextureFont.RequestFont("OpenSansBold30");
            OpenSansBold33 = LoaderTextureFont.RequestFont("OpenSansBold33");
            OpenSansBold36 = LoaderTextureFont.RequestFont("OpenSansBold36");
            OpenSansBold39 = LoaderTextureFont.RequestFont("OpenSansBold39");
            OpenSansBold43 = LoaderTextureFont.RequestFont("OpenSansBold43");
            OpenSansBold47 = LoaderTextureFont.RequestFont("OpenSansBold47");
            // SemiBold keys follow the same pattern, with SemiBold between OpenSans and the
            // number.
            OpenSansSemiBold10 = LoaderTextureFont.RequestFont("OpenSansSemiBold10");
            OpenSansSemiBold11 = LoaderTextureFont.RequestFont("OpenSansSemiBold11");
            OpenSansSemiBold12 = LoaderTextureFont.RequestFont("OpenSansSemiBold12");
            OpenSansSemiBold13 = LoaderTextureFont.RequestFont("OpenSansSemiBold13");
            OpenSansSemiBold14 = LoaderTextureFont.RequestFont("OpenSansSemiBold14");
            OpenSansSemiBold15 = LoaderTextureFont.RequestFont("OpenSansSemiBold15");
            OpenSansSemiBold16 = LoaderTextureFont.RequestFont("OpenSansSemiBold16");
            OpenSansSemiBold17 = LoaderTextureFont.RequestFont("OpenSansSemiBold17");
            OpenSansSemiBold18 = LoaderTextureFont.RequestFont("OpenSansSemiBold18");
            OpenSansSemiBold19 = LoaderTextureFont.RequestFont("OpenSansSemiBold19");
            OpenSansSemiBold20 = LoaderTextureFont.RequestFont("OpenSansSemiBold20");
            OpenSansSemiBold22 = LoaderTextureFont.RequestFont("OpenSansSemiBold22");
            OpenSansSemiBold24 = LoaderTextureFont.RequestFont("OpenSansSemiBold24");
            OpenSansSemiBold26 = LoaderTextureFont.RequestFont("OpenSansSemiBold26");
            OpenSansSemiBold28 = LoaderTextureFont.RequestFont("OpenSansSemiBold28");
            OpenSansSemiBold30 = LoaderTextureFont.RequestFont("OpenSansSemiBold30");
            OpenSansSemiBold33 = LoaderTextureFont.RequestFont("OpenSansSemiBold33");
            OpenSansSemiBold36 = LoaderTextureFont.RequestFont("OpenSansSemiBold36");
            OpenSansSemiBold39 = LoaderTextureFont.RequestFont("OpenSansSemiBold39");
            OpenSansSemiBold43 = LoaderTextureFont.RequestFont("OpenSansSemiBold43");
            // Last assignment; once it returns, all 64 properties have been assigned by this call.
            OpenSansSemiBold47 = LoaderTextureFont.RequestFont("OpenSansSemiBold47");
        }
    }
}
