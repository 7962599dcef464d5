namespace XNA.Controls
{
    /// <summary>
    /// Text field that can be driven by the on-screen keyboard through cursor movement, insertion
    /// and deletion.
    /// </summary>
    public interface ITextEditor
    {
        /// <summary>
        /// Надо-ли выводить мигающий курсор
        /// </summary>
        bool UseCursor { get; set; }

        /// <summary>
        /// Управляется ли с клавиатуры
        /// </summary>
        bool Actived { get; set; }

        /// <summary>
        /// Ввод символа в то место, где находися курсор с учетом параметров InertMode 
        /// </summary>
        /// <param name="text"></param>
        void InsertSymbol(char text);

        /// <summary>
        /// Ввод текста в то место, где находися курсор с учетом параметров InertMode 
        /// </summary>
        /// <param name="text"></param>
        void InsertText(string text);

        /// <summary>
        /// Удаление симола слева от курсора
        /// </summary>
        /// <returns></returns>
        bool Backspace();

        /// <summary>
        /// Удаляет симпол справа от курсора
        /// </summary>
        void DeleteSymbol();

        /// <summary>
        /// Свойство для работы с текстом
        /// </summary>
        string Text { get; set; }

        /// <summary>
        /// Очищение всего текста
        /// </summary>
        void ClearText();

        /// <summary>
        /// Перемещение курсора вверх
        /// </summary>
        void MoveCursorUp();

        /// <summary>
        /// Перемещение курсора вниз
        /// </summary>
        void MoveCursorDown();

        /// <summary>
        /// Перемещение курсора влево
        /// </summary>
        void MoveCursorLeft();

        /// <summary>
        /// Перемещение курсора вправо
        /// </summary>
        void MoveCursorRight();

        /// <summary>
        /// Перемещение курсора в начала строки
        /// </summary>
        void MoveCursorHome();

        /// <summary>
        /// Перемещение курсора в конец строки
        /// </summary>
        void MoveCursorEnd();

        /// <summary>
        /// Вставляет в текст элемент перевода строки
        /// </summary>
        void NewLine();
    }
}
