/*
 * Declares the asset-loading contract: generic content loading, single images and fonts, and bulk
 * loaders. Some of them return dictionaries of fonts or effects. Others fill collections the
 * caller passes in, such as the banner queue or the texture dictionary for logos.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    /// <summary>
    /// Фасад для работы с ассетами
    /// </summary>
    public interface ILoader
    {
        T LoadContent<T>(string fileName);

        void GetBanner(Queue<Texture2D[]> banner, string folder);

        Dictionary<string, SpriteFont> LoadFonts(Queue<Asset> assets);

        Dictionary<string, Effect> LoadEffects();

        void LoadLogo(Dictionary<string, Texture2D> listTextures, List<string> files, string fileName);

        void LoadHotlinkLogo(Dictionary<string, Texture2D> listTextures, List<string> files, string fileLogos, string[] images);

        Texture2D LoadImage(string path);

        void LoadFont(string path, Dictionary<string, SpriteFont> fonts);

        string Content { get; set; }

    }
}
