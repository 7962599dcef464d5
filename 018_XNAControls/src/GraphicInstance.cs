/*
 * Holds process-wide graphics state as static fields: content manager, sprite batch, device,
 * services, window bounds and frame timing. Nothing here assigns them, and the keyboard's
 * parameterless Draw reads SpriteBatch, so it must be set first.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace XNA.Controls
{
    public static class GraphicInstance
    {
        public static ContentManager Content;
        public static SpriteBatch SpriteBatch;
        public static GraphicsDevice Device;
        public static IServiceProvider ServiceProvider;
        public static Rectangle Window;
        public static uint TotalMilliseconds;
        public static ushort LastFrameDurationMilliseconds;
        public static ushort FPS;
    }
}
