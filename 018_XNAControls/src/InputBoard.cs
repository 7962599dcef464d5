/*
 * Abstract base for on-screen keyboards: subclasses limit the working keys via EnableKeys, raise
 * OnClick with a source name and key text, and may override Language.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace XNA.Controls
{
    public abstract class InputBoard : Control
    {

        public abstract void EnableKeys(string[] symbols = null);

        // Нажатие клавиши: (имя, текст). Клавиатуры переопределяют.
        public virtual event Action<string, string> OnClick;

        public virtual KeyboardLanguage Language { get; set; }
    }
}
