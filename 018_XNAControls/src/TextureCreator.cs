/*
 * Serves two separate uses chosen by the constructor. The folder constructor only sets a directory
 * under Content next to the entry assembly; LoadTexture reads image files from it and caches them
 * by name. The size constructors create a render target, save the device's current targets,
 * redirect drawing to the canvas, clear it and begin an immediate-mode sprite batch. The Draw
 * methods then paint on the canvas until GetCanvas or Dispose ends the batch and restores the
 * saved targets, and the _drawing flag makes that ending happen at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    /// <summary>
    /// Два режима: холст (render target), на котором рисуют и забирают готовую текстуру,
    /// и загрузчик картинок из папки Content/&lt;folder&gt;.
    /// </summary>
    public class TextureCreator : IDisposable
    {
        private readonly string _folder;
        private readonly Dictionary<string, Texture2D> _loaded = new Dictionary<string, Texture2D>();
        private readonly RenderTarget2D _canvas;
        private readonly SpriteBatch _spriteBatch;
        private RenderTargetBinding[] _previousTargets;
        private bool _drawing;

        public TextureCreator(string folder)
        {
            // The folder is resolved from the entry assembly's location, not from the current
            // working directory.
            _folder = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Content", folder);
        }

        public TextureCreator(int width, int height) : this(width, height, Color.Transparent) { }

        public TextureCreator(int width, int height, Color background)
        {
            var device = GraphicInstance.Device;
            // Sizes below 1 are raised to 1 so the render target always has positive dimensions.
            // PreserveContents keeps the drawn pixels when the device switches away from this
            // target.
            _canvas = new RenderTarget2D(device, Math.Max(1, width), Math.Max(1, height), false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            _spriteBatch = new SpriteBatch(device);
            // The earlier targets are saved before switching, so GetCanvas and Dispose can put
            // them back.
            _previousTargets = device.GetRenderTargets();
            device.SetRenderTarget(_canvas);
            device.Clear(background);
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
            _drawing = true;
        }

        public Texture2D LoadTexture(string name)
        {
            // A cached name returns the same instance. A missing file returns null and is not
            // cached, so it is checked again on the next call.
            if (_loaded.TryGetValue(name, out var texture)) return texture;
            var path = Path.Combine(_folder, name);
            if (!File.Exists(path)) return null;
            using (var stream = File.OpenRead(path))
                texture = Texture2D.FromStream(GraphicInstance.Device, stream);
            _loaded[name] = texture;
            return texture;
        }

        public SpriteBatch GetSpriteBatch() => _spriteBatch;

        public void Draw(Texture2D texture, Rectangle destination, Rectangle source, Color color) => _spriteBatch.Draw(texture, destination, source, color);

        public void Draw(Texture2D texture, Rectangle destination, Rectangle source, SpriteEffects effects) =>
            _spriteBatch.Draw(texture, destination, source, Color.White, 0, Vector2.Zero, effects, 0);

        public void Draw(Texture2D texture, Vector2 position, Rectangle source, Color color) => _spriteBatch.Draw(texture, position, source, color);

        public void Draw(Texture2D texture, Vector2 position, Rectangle source, SpriteEffects effects = SpriteEffects.None) =>
            _spriteBatch.Draw(texture, position, source, Color.White, 0, Vector2.Zero, 1, effects, 0);

        /// <summary>
        /// The control draws through the canvas batch, so its output lands on the texture instead
        /// of the screen.
        /// </summary>
        public void DrawControl(Control control) => control.Draw(_spriteBatch);

        public void DrawString(string text, SpriteFont font, Color color, Vector2 position) => _spriteBatch.DrawString(font, text, position, color);

        /// <summary>
        /// Завершает рисование и возвращает холст; рисовать после этого нельзя.
        /// </summary>
        public Texture2D GetCanvas()
        {
            if (_drawing)
            {
                // The first call ends the batch and restores the earlier render targets. Later
                // calls skip this and return the same canvas.
                _spriteBatch.End();
                GraphicInstance.Device.SetRenderTargets(_previousTargets);
                _drawing = false;
            }
            return _canvas;
        }

        /// <summary>
        /// Холст, окрашенный цветом color (каждый пиксель умножается на него).
        /// </summary>
        public Texture2D GetCanvas(Color color)
        {
            // Tinting is done on the CPU by reading the pixels back and multiplying each channel.
            // A pixel (1, 0.5, 0, 1) with colour (0.5, 1, 1, 1) becomes (0.5, 0.5, 0, 1). A new
            // texture is returned and the canvas itself is left unchanged.
            var canvas = GetCanvas();
            var data = new Color[canvas.Width * canvas.Height];
            canvas.GetData(data);
            for (int i = 0; i < data.Length; i++)
                data[i] = new Color(data[i].ToVector4() * color.ToVector4());
            var result = new Texture2D(canvas.GraphicsDevice, canvas.Width, canvas.Height);
            result.SetData(data);
            return result;
        }

        public static Texture2D ClipTexture(Texture2D texture, Rectangle rect)
        {
            // rect must lie inside the texture; its pixels are copied into a new texture of the
            // rect's size.
            var data = new Color[rect.Width * rect.Height];
            texture.GetData(0, rect, data, 0, data.Length);
            var result = new Texture2D(texture.GraphicsDevice, rect.Width, rect.Height);
            result.SetData(data);
            return result;
        }

        public void Dispose()
        {
            // Ending here restores the render targets when GetCanvas was never called. _canvas is
            // not disposed in this method, so the texture returned by GetCanvas stays with the
            // caller.
            if (_drawing)
            {
                _spriteBatch.End();
                GraphicInstance.Device.SetRenderTargets(_previousTargets);
                _drawing = false;
            }
            _spriteBatch?.Dispose();
            // Textures from LoadTexture are disposed together with the creator, so they must not
            // be used after Dispose.
            foreach (var texture in _loaded.Values) texture.Dispose();
            _loaded.Clear();
        }
    }
}
