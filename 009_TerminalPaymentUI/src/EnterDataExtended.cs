/*
 * Shows the payment-details entry screen for the currently selected provider item as a single
 * shared instance. Initialize builds one titled display per entry in
 * PaymentProvider.Item.InputFields: dictionary-backed fields come first, stacked parent before
 * child, and the free fields follow, sized into width buckets and packed into rows. Clicking a
 * field opens a list box, a full keyboard or a numpad. Choosing a dictionary record re-enables and
 * clears the child fields and downloads the child online dictionaries for the chosen key, through
 * a cache keyed by dictionary id and parent key. The forward button validates every field,
 * rebuilds CurrentPayment.AdditionalIdents in field order and sends a CheckContract, while
 * reaching the List page clears the fields for the next visit.
 */
namespace Terminal.Payment.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Service.Loging;
    using XNA.Controls;
    using XNA.Themes;

    using Terminal.Providers.Processing.Galmevo;
    using Terminal.Providers.Storage;
    using Terminal.Entities;

    /// <summary>
    /// Данные для оплаты.
    /// </summary>
    internal class EnterDataExtended : Screen
    {
        /// <summary>
        /// Created on first use inside DownloadDictionary and reused for every later dictionary
        /// request.
        /// </summary>
        private BillingProtocol _paymentProtocol;

        /// <summary> Справочники </summary>
        private readonly Dictionary<int, AdditionalDictionaryWhole> _actualDictionaries;
        /// <summary>
        /// Cache of every dictionary downloaded so far, keyed by "id_parentKey".
        /// _actualDictionaries, keyed by plain dictionary id, holds only the latest download for
        /// each id and is what InputFieldClick reads. Initialize clears both when it is passed
        /// true.
        /// </summary>
        private readonly Dictionary<string, AdditionalDictionaryWhole> _allDownloadedDictionaries;

        private readonly Rectangle _keyboardPanelTopSource;

        private readonly ButtonZoomable _buttonBack, _buttonPay;

        /// <summary> поля ввода. </summary>
        private List<DisplayWithTitle> _inputFields;

        /// <summary> Подсказка. </summary>
        private readonly ToolTip _toolTip;
        /// <summary>
        /// A 1x1 placeholder at (-1,-1) until FillListBox replaces it. Update and Draw only use it
        /// while it is visible and has items.
        /// </summary>
        private ListBoxUniversal _listBox;
        /// <summary>
        /// Value of GraphicInstance.TotalMilliseconds when the list box last closed. Update ignores
        /// all input for 1000 ms after that moment.
        /// </summary>
        private uint _closingListBoxTime;

        /// <summary> Экземпляр. </summary>
        public static EnterDataExtended Instance { get; }

        /// <summary> Инициализация. </summary>
        static EnterDataExtended()
        {
            // Any construction failure is logged as fatal and rethrown. A rethrow from a static
            // constructor makes every later use of the type fail with TypeInitializationException.
            try
            {
                Instance = new EnterDataExtended();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }
        private EnterDataExtended()
            : base(InterfacePage.Enter)
        {
            // The panel source is the "BackgroundTopLayer" atlas region, shrunk: 200 px off the
            // left and 300 off the right, and 256 off the top and 100 off the bottom. For example,
            // a 1280x1024 region at (0,0) becomes X=200, Width=780, Y=256, Height=668.
            _keyboardPanelTopSource = LoaderTextureFont.GetRectangle("BackgroundTopLayer");
            _keyboardPanelTopSource.X += 200;
            _keyboardPanelTopSource.Width -= 200 * 2 + 100;
            _keyboardPanelTopSource.Y += 256;
            _keyboardPanelTopSource.Height -= 100 + 256;

            // Both nav buttons are 320x91 on the same baseline y=858: back at the left (x=30) and
            // pay at the right (x=930).
            _buttonBack = new ButtonZoomable(30, 858, 320, 91, ButtonZoomableRadius.Radius20)
            {
                Unit = nameof(EnterDataExtended),
                Name = "ToMenu",
                Align = Align.Center,
                Font = Fonts.OpenSansBold24
            };
            _buttonBack.SetText("~НАЗАД");
            _buttonBack.SetSecondaryText("~До списку операторів");
            // Going to List also fires InterfaceSettings_OnChangeScreen, which empties
            // _inputFields while that handler is subscribed.
            _buttonBack.OnClickAsync += a => InterfaceSettings.SetCurentPage(InterfacePage.List);

            _buttonPay = new ButtonZoomable(930, 858, 320, 91, ButtonZoomableRadius.Radius20)
            {
                Unit = nameof(EnterDataExtended),
                Name = "GoForward",
                Align = Align.Center,
                Font = Fonts.OpenSansBold24
            };
            // Its labels are set in Initialize, not here, because they depend on the current
            // provider item.
            _buttonPay.OnClickAsync += ForwardButtonClick;

            _inputFields = new List<DisplayWithTitle>();
            _toolTip = new ToolTip();
            // Placeholder only; FillListBox creates a fresh instance with real geometry each time
            // a list is opened.
            _listBox = new ListBoxUniversal(-1, -1, 1, 1, 1);

            _actualDictionaries = new Dictionary<int, AdditionalDictionaryWhole>(10);
            _allDownloadedDictionaries = new Dictionary<string, AdditionalDictionaryWhole>(10);
        }

        #region Управление классом

        /// <summary> Инициализация. </summary>
        internal override bool Initialize(object parameter)
        {
            // Refreshes the shared provider description label before the screen shows.
            SharedElements.UpdateLabelProviderDescription();

            // A true parameter means a fresh entry: both dictionary caches and Commons.Details are
            // dropped, and the fields are rebuilt. Otherwise fields are rebuilt only when they
            // were emptied by a visit to List, so returning from another page keeps what was
            // typed.
            if (parameter is bool _temp && _temp)
            {
                _actualDictionaries.Clear();
                _allDownloadedDictionaries.Clear();
                Commons.Details.Clear();

                _inputFields = InitInputFields();
            }
            else if (_inputFields.Count == 0) _inputFields = InitInputFields();

            // The default label is used unless the provider item defines a button of Type "pay".
            // In that case its localized names are registered under a per-item key, which becomes
            // the button text with no secondary line.
            if (PaymentProvider.Item.Buttons == null
                || PaymentProvider.Item.Buttons.FirstOrDefault(x => x.Type == "pay") == null)
            {
                _buttonPay.SetText("~ДО СПЛАТИ");
                _buttonPay.SetSecondaryText("~Перейти до внесення грошей");
            }
            else
            {
                var pay = PaymentProvider.Item.Buttons.FirstOrDefault(x => x.Type == "pay");
                var langKey = $"~~ItemButtons_{PaymentProvider.Item.Id}_pay";
                Commons.TryAddToLang(langKey, pay.ButtonNames);
                _buttonPay.SetText(langKey);
                _buttonPay.SetSecondaryText("");
            }

            // Unsubscribed again only by the handler below once the List page is shown.
            InterfaceSettings.OnChangeScreen += InterfaceSettings_OnChangeScreen;

            return true;
        }

        /// <summary>
        /// On navigation to List, the fields are dropped so the next Initialize rebuilds them for
        /// whichever provider is chosen, and the handler detaches itself.
        /// </summary>
        private void InterfaceSettings_OnChangeScreen(InterfacePage page, object arg2)
        {
            if (page == InterfacePage.List)
            {
                _inputFields.Clear();
                InterfaceSettings.OnChangeScreen -= InterfaceSettings_OnChangeScreen;
            }
        }

        /// <summary>
        /// Takes the candidates whose dictionary parent is idParent and appends each of them in
        /// turn. After each one it recurses, using that item's dictionary id as the new parent and
        /// the other candidates of the same parent as the new candidate set.
        /// </summary>
        private void SortDictionary(IEnumerable<InputField> inputFieldsLeft, List<InputField> sortedInputFields, int idParent)
        {
            var child = inputFieldsLeft.Where(x => x.Dictionary.ParentDictionaryId == idParent);
            foreach (var item in child)
            {
                sortedInputFields.Add(item);
                var list = child.Where(x => x != item);
                if (list.Count() > 0) SortDictionary(list, sortedInputFields, item.Dictionary.DictionaryId);
            }
        }
        /// <summary> Создает представление поля для ввода. </summary>
        private List<DisplayWithTitle> InitInputFields()
        {
            // Holds only the free (non-dictionary) fields. Dictionary fields are collected in
            // displaysfields and inserted at the front of this list at the end.
            var result = new List<DisplayWithTitle>();

            var font = Fonts.OpenSans18;

            //сначала создадим Display с выпадающим списком, чтоб правильно рассортировать поля
            var inputFields = PaymentProvider.Item.InputFields.Where(x => x.Dictionary != null);
            // Root dictionaries (ParentDictionaryId 0) are appended first, each followed by
            // whatever SortDictionary finds beneath it, so a parent is always listed before the
            // fields that depend on it.
            var orderedInputFields = new List<InputField>();
            var parentField = inputFields.Where(x => x.Dictionary.ParentDictionaryId == 0);
            foreach (var itemInputField in parentField)
            {
                orderedInputFields.Add(itemInputField);
                var list = inputFields.Where(x => x.Dictionary.ParentDictionaryId != 0);
                if (list.Any()) SortDictionary(list, orderedInputFields, itemInputField.Dictionary.DictionaryId);
            }

            // Every field is 61 px tall; row pitch elsewhere is 72 px, which leaves an 11 px gap.
            var panelSize = 61;

            var displaysfields = new List<DisplayWithTitle>();

            for (byte i = 0; i < orderedInputFields.Count; i++)
            {
                var item = orderedInputFields[i];
                // Dictionary fields always span the window width minus 60, leaving a 30 px margin
                // on each side.
                var field = new DisplayWithTitle(0, 0, GraphicInstance.Window.Width - 60, panelSize, LoaderTextureFont.RoundedRect313Radius15)
                {
                    Unit = nameof(EnterDataExtended),
                    Name = item.Order.ToString(),
                    TextAlign = Align.Left,
                    TitleFont = Fonts.OpenSansBold18,
                    Font = font,
                    BackColor = Theme.Instance.DisplayWithTitleEmptyBg,
                    TitleColor = Theme.Instance.DisplayWithTitleText,
                    TextColor = Theme.Instance.DisplayWithTitleText
                };

                if (item.MinLength > 0) field.MaxLength = item.MaxLength;

                // The key is built from the provider item id and field order; TryAddToLang
                // registers the field's localized names under it, and SetTitle receives the key.
                var langKey = $"~~InputFieldsName_{PaymentProvider.Item.Id}_{item.Order}";
                Commons.TryAddToLang(langKey, item.FieldNames);
                field.SetTitle(langKey);
                // A non-blank mask is shown as the field's initial text.
                if (!string.IsNullOrEmpty(item.Mask.Trim())) field.Text = item.Mask;

                // The edit icon sits 43 px from the right edge, and PaddingRight 43 keeps the text
                // from running under it.
                var edit = new Image(field.Rect.Width - 43, 17, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconEdit"));
                field.Controls.Add(edit);

                field.PaddingRight = 43;

                field.OnClickAsync += control => InputFieldClick((control as DisplayWithTitle));

                // Offline dictionaries must already be in TotalStorage. If one is missing it is
                // reported and the method returns result, which at this point is still empty, so
                // the screen gets no fields at all.
                if (!item.Dictionary.IsOnline)
                {
                    var offlineDictionary = TotalStorage.Instance.AdditionalDictionariesData.GetDictionary(item.Dictionary.DictionaryId);

                    if (offlineDictionary == null)
                    {
                        SharedElements.MissingOfflineDictionary(item.Dictionary.DictionaryId);
                        return result;
                    }
                }
                else
                {
                    // Online fields start with no selected key. Only root dictionaries are fetched
                    // here, on the thread pool. Child dictionaries are fetched in
                    // SelectElementFromDictionary once a parent key is known.
                    field.DictionaryId = item.Dictionary.DictionaryId;
                    field.SelectedKey = string.Empty;
                    if (item.Dictionary.ParentDictionaryId == 0)
                    {
                        // The caller's thread name is captured so the worker thread can be
                        // labelled after it in logs.
                        var threadName = Thread.CurrentThread.Name;
                        Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_103");

                                // The assignment after this block already enables root fields; the
                                // task enables the field again when the download succeeds.
                                if (DownloadDictionary(item.Dictionary.DictionaryId, null)) field.Enabled = true;
                            }
                            catch (Exception ex)
                            {
                                // Download errors in the background task are logged as warnings
                                // and go no further.
                                Logs.AppError.Warning(ex.ToString());
                            }
                        });
                    }
                }

                // Only root dictionary fields start enabled; child fields wait for a parent
                // selection.
                field.Enabled = orderedInputFields[i].Dictionary.ParentDictionaryId == 0;
                // Tag carries the InputField Order as an int. InputFieldClick,
                // BlockDependedFields, SelectElementFromDictionary and ForwardButtonClick all use
                // it to map a display back to its InputField.
                field.Tag = orderedInputFields[i].Order;

                displaysfields.Add(field);
            }

            //далее добавляем упорядоченные элементы, начиная с большего
            var inputFields2 = PaymentProvider.Item.InputFields.Where(x => x.Dictionary == null);
            // One width bucket per free field: 393, 600 or full width.
            var longCounter = new int[inputFields2.Count()];
            for (byte i = 0; i < longCounter.Length; i++)
            {
                var item = inputFields2.ElementAt(i);
                // The widest of the UA, RU and EN titles is used, so the chosen width fits the
                // title in any of the three languages.
                var max = new[] { font.MeasureString(item.FieldName("UA")).X, font.MeasureString(item.FieldName("RU")).X, font.MeasureString(item.FieldName("EN")).X }.Max();

                float itemWidth;

                // With a '*' mask the width is the mask with 'А' in place of each '*', plus the
                // title width, plus 43 for the icon. With no max length, or a max below the min,
                // the field is full width. Otherwise the width is MaxLength wide 'А' glyphs plus
                // the title and 43. For example, 'А' = 12 px, MaxLength 10 and a 150 px title give
                // 313.
                if (!string.IsNullOrEmpty(item.Mask) && item.Mask.Contains('*')) itemWidth = font.MeasureString(item.Mask.Replace('*', 'А')).X + max + 43;
                else if (item.MaxLength == 0 || item.MaxLength < item.MinLength)
                {
                    itemWidth = GraphicInstance.Window.Width - 60;
                }
                else itemWidth = item.MaxLength * font.MeasureString("А").X + max + 43;

                // Estimated widths up to 343 go to the 393 bucket and up to 550 to the 600 bucket;
                // anything wider spans the full width. The 313 example lands in 393.
                if (itemWidth <= 343f) longCounter[i] = 393;
                else if (itemWidth <= 550f) longCounter[i] = 600;
                else longCounter[i] = GraphicInstance.Window.Width - 60;
            }

            try
            {
                // With an odd number of 600-wide fields, the first 393 field is promoted to 600 so
                // the 600s pair up in rows. If no 393 field exists, IndexOf gives -1, the indexer
                // throws, and the empty catch leaves all widths as they were.
                if (longCounter.Count(x => x == 600) % 2 == 1) longCounter[longCounter.ToList().IndexOf(393)] = 600;
            }
            catch { }

            for (byte i = 0; i < inputFields2.Count(); i++)
            {
                var item = inputFields2.ElementAt(i);
                // Width comes from the bucket chosen above for the same index, so both loops must
                // walk inputFields2 in the same order.
                var field = new DisplayWithTitle(0, 0, longCounter[i], panelSize, LoaderTextureFont.RoundedRect313Radius15)
                {
                    Unit = nameof(EnterDataExtended),
                    Name = item.Order.ToString(),
                    TextAlign = Align.Left,
                    TitleFont = Fonts.OpenSansBold18,
                    Font = font,
                    BackColor = Theme.Instance.DisplayWithTitleEmptyBg,
                    TitleColor = Theme.Instance.DisplayWithTitleText,
                    TextColor = Theme.Instance.DisplayWithTitleText
                };

                var langKey = $"~~InputFieldsName_{PaymentProvider.Item.Id}_{item.Order}";
                Commons.TryAddToLang(langKey, item.FieldNames);
                field.SetTitle(langKey);
                if (!string.IsNullOrEmpty(item.Mask.Trim())) field.Text = item.Mask;

                var edit = new Image(field.Rect.Width - 43, 17, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconEdit"));
                field.Controls.Add(edit);

                field.PaddingRight = 43;

                field.OnClickAsync += control => InputFieldClick((control as DisplayWithTitle));

                #region Управление справочниками
                if (item.Dictionary != null)
                {
                    #region Обработка справочника
                    if (!item.Dictionary.IsOnline)
                    {
                        var offlineDictionary = TotalStorage.Instance.AdditionalDictionariesData.GetDictionary(item.Dictionary.DictionaryId);

                        if (offlineDictionary == null)
                        {
                            SharedElements.MissingOfflineDictionary(item.Dictionary.DictionaryId);
                            return result;
                        }
                    }
                    else
                    {
                        field.Enabled = false;
                        field.DictionaryId = item.Dictionary.DictionaryId;
                        field.SelectedKey = string.Empty;
                        if (item.Dictionary.ParentDictionaryId == 0)
                        {
                            var threadName = Thread.CurrentThread.Name;
                            Task.Run(() =>
                            {
                                try
                                {
                                    Thread.CurrentThread.SetName(threadName + "/t_104");

                                    if (DownloadDictionary(item.Dictionary.DictionaryId, null)) field.Enabled = true;
                                }
                                catch (Exception ex)
                                {
                                    Logs.AppError.Warning(ex.ToString());
                                }
                            });
                        }
                    }
                    #endregion
                }
                #endregion

                field.Tag = item.Order;

                // Prefills from AdditionalIdents, for example those added by SetPersonalPayment,
                // only when it holds at least one entry per free field. Entry i is matched by
                // position to free field i, and "0" or empty shows as blank, mirroring the "0"
                // placeholder written by ForwardButtonClick.
                if (PaymentProvider.CurrentPayment.AdditionalIdents.Count >= inputFields2.Count())
                {
                    var ident = PaymentProvider.CurrentPayment.AdditionalIdents[i];
                    field.Text = !string.IsNullOrEmpty(ident) && ident != "0" ? ident : "";
                }

                // Added in InputFields order; the sort just below reorders by width.
                result.Add(field);
            }

            // сортируем по длине
            result.Sort(new Comparison<DisplayWithTitle>((f1, f2) => f2.Rect.Width.CompareTo(f1.Rect.Width)));

            // начинаем по x=30, если не помещаемся начинаем сначала, но на 72 ниже (поле + 11 интервал)
            for (byte i = 0, y = 0; i < result.Count; y++)
            {
                // Packs one row: it starts at x=30 and keeps placing fields while the next start x
                // is at most 900, advancing by width plus 20. For example, widths 600, 600, 393
                // give 600 at x=30 and 600 at x=650; the next start, 1270, exceeds 900, so 393
                // opens the next row.
                for (int x = 30; x <= 900 && result.Count > i; i++)
                {
                    // Rows start below the stacked dictionary fields: y = 221 + (dictionary rows +
                    // row index) * 72.
                    result[i].SetPosition(x, 221 + (displaysfields.Count + y) * 72);
                    x += result[i].Rect.Width + 20;
                }

                // Stops once every field is placed; otherwise the outer loop moves to the next
                // row.
                if (result.Count <= i) break;
            }

            // поля со справочниками вставляем первыми
            for (byte i = 0; i < displaysfields.Count; i++)
            {
                // Dictionary fields take one full-width row each from y=221 and are inserted at
                // the front, so _inputFields lists them before the free fields.
                displaysfields[i].SetPosition(30, 221 + i * 72);
                result.Insert(i, displaysfields[i]);
            }

            return result;
        }

        /// <summary> Блокировка полей зависимых от справочника. </summary>
        /// <param name="dictionaryId"> Код справочника. </param>
        private void BlockDependedFields(int dictionaryId)
        {
            // Enables and empties every dictionary field whose parent is dictionaryId, then
            // recurses through that field's own dictionary id. This resets the whole descendant
            // chain below a changed selection.
            var inputFields = PaymentProvider.Item.InputFields.Where(x => x.Dictionary != null && x.Dictionary.ParentDictionaryId == dictionaryId);
            foreach (var field in inputFields)
            {
                // SingleOrDefault throws if two displays carry the same Order in Tag.
                var displayField = _inputFields.SingleOrDefault(x => (int)x.Tag == field.Order);
                if (displayField != null)
                {
                    displayField.Enabled = true;
                    displayField.Text = string.Empty;
                }

                BlockDependedFields(field.Dictionary.DictionaryId);
            }
        }

        /// <summary> Установка данных для оплаты. </summary>
        /// <param name="requisites"></param>
        internal void SetPersonalPayment(string[] requisites)
        {
            // Coming from the Edit page sets Commons.ForEditRequisites. The requisites are
            // appended to, not replacing, AdditionalIdents, which InitInputFields later reads by
            // position.
            if (InterfaceSettings.CurentPage == InterfacePage.Edit) Commons.ForEditRequisites = true;

            PaymentProvider.CurrentPayment.AdditionalIdents.AddRange(requisites);
        }

        #endregion

        #region Обработка событий
        /// <summary>
        /// Leaving for any page keeps the field state; only reaching List clears it, through the
        /// OnChangeScreen handler.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        { }

        /// <summary> Обработка нажатия на выбор ввода. </summary>
        /// <param name="field"> поле ввода. </param>
        private void InputFieldClick(DisplayWithTitle field)
        {
            // Finds the InputField whose Order equals the display's Tag; Single throws when there
            // is no match or more than one.
            var idx = PaymentProvider.Item.InputFields.Single(x => x.Order == (int)field.Tag);

            if (field != null && !field.Equals(Control.FocusedTextEditor)) Control.FocusedTextEditor = field;

            // The same language key as the field title, passed to the keyboard as its caption.
            var name = $"~~InputFieldsName_{PaymentProvider.Item.Id}_{idx.Order}";

            AdditionalDictionaryWhole dictionary = null;
            if (idx.Dictionary != null)
            {
                // An online dictionary is usable only after DownloadDictionary has stored it, so
                // clicks before the download finishes are logged and ignored.
                if (idx.Dictionary.IsOnline)
                {
                    if (!_actualDictionaries.ContainsKey(idx.Dictionary.DictionaryId))
                    {
                        Logs.Main.Info("Ожидаем получения онлайн справочника");
                        return;
                    }

                    dictionary = _actualDictionaries[idx.Dictionary.DictionaryId];
                }
                else dictionary = TotalStorage.Instance.AdditionalDictionariesData.GetDictionary(idx.Dictionary.DictionaryId);

                // A missing or empty dictionary, online or offline, is reported through
                // MissingOfflineDictionary and opens nothing.
                if (dictionary == null || !dictionary.Fields.Any())
                {
                    SharedElements.MissingOfflineDictionary(idx.Dictionary.DictionaryId);
                    return;
                }

                // DisplayMethod 1 opens a list box limited to 8/10 of the window height.
                // DisplayMethod 0 opens the full keyboard with the dictionary, and the returned
                // key goes through SelectElementFromDictionary. Other values open nothing.
                switch (dictionary.DisplayMethod)
                {
                    case 1:
                        FillListBox(field, dictionary.Fields, dictionary, GraphicInstance.Window.Height / 10 * 8);
                        break;

                    case 0:
                        GlobalInputWithDisplay.ActivateFullKeyboard(o => { SelectElementFromDictionary(field, (string)o, dictionary); }, field.Text, idx.Mask, name, idx.KeyboardType, idx.TypingStyle, idx.InputLang, dictionary);
                        break;
                }

                return;
            }

            //что показать с enter
            switch (idx.KeyboardType)
            {
                case InputType.FullKeyboard:
                case InputType.MemoKeyboard:
                    // Free-text result is copied straight into the field, and the background is
                    // switched between the empty and filled colours.
                    GlobalInputWithDisplay.ActivateFullKeyboard(obj =>
                     {
                         field.Text = obj.ToString();
                         ChangeDisplayBG(field);
                     }, field.Text, idx.Mask, name, idx.KeyboardType, idx.TypingStyle, idx.InputLang);
                    break;
                case InputType.Numpad:
                    // The numpad gets the whole InputField, not only its mask.
                    GlobalInputWithDisplay.ActivateNumpad(obj =>
                    {
                        field.Text = obj.ToString();
                        ChangeDisplayBG(field);
                    }, idx, field.Text, idx.Mask);
                    break;

                // No input is opened for this keyboard type.
                case InputType.WebBrowser: break;
            }
        }

        /// <summary> Выбор элемента из справочника. </summary>
        /// <param name="selectedKey"> Выбранный код. </param>
        /// <param name="dictionary"> Справочник. </param>
        private void SelectElementFromDictionary(DisplayWithTitle field, string selectedKey, AdditionalDictionaryWhole dictionary)
        {
            // Children are touched only when the key actually changes. Each child dictionary field
            // re-downloads its online dictionary filtered by the new key, on the calling thread,
            // and is then enabled, emptied and recoloured, and its own descendants are reset.
            if (selectedKey != field.SelectedKey)
            {
                var childsFields = PaymentProvider.Item.InputFields.Where(x => x.Dictionary != null && x.Dictionary.ParentDictionaryId == dictionary.DictionaryId);
                foreach (var child in childsFields)
                {
                    var displayChilds = _inputFields.SingleOrDefault(x => (int)x.Tag == child.Order);
                    if (displayChilds != null)
                    {
                        // If this download fails, DownloadDictionary shows an error and navigates
                        // to List.
                        if (child.Dictionary.IsOnline) DownloadDictionary(child.Dictionary.DictionaryId, selectedKey);

                        displayChilds.Enabled = true;
                        displayChilds.Text = string.Empty;
                        ChangeDisplayBG(displayChilds);
                    }

                    BlockDependedFields(child.Dictionary.DictionaryId);
                }
            }

            // Stored as SelectedKey, which ForwardButtonClick sends in place of the shown text.
            field.SelectedKey = selectedKey;

            // First throws if the key is not in this dictionary's records.
            var value = dictionary.Fields.First(x => x.Key == selectedKey);

            var key = $"~~DictionaryRecord_{value.ParentDictionaryKey}_{value.Key}";
            Commons.TryAddToLang(key, value.Values);

            // Shows the record's text in the current global language, registered under a key built
            // from its parent key and own key.
            field.Text = ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, key);
            ChangeDisplayBG(field);
        }

        /// <summary> Заполнение, настройка положения, вывод элементов выпадающего списка. </summary>
        /// <param name="field"> Поле ввода. </param>
        /// <param name="records"> Массив записей справочника. </param>
        /// <param name="dictionary"> Справочник. </param>
        /// <param name="heightLimit">Максимальная высота ListBox-а</param> 
        /// <param name="keyboardIsShown"> Показана ли клавиатура. </param>
        private void FillListBox(DisplayWithTitle field, DictionaryRecord[] records, AdditionalDictionaryWhole dictionary, int heightLimit, bool keyboardIsShown = false)
        {
            // Each row is 50 px, so the list height is rows times 50 before any cap.
            int itemHeight = 50;

            int height = records.Length * itemHeight;
            // With a keyboard on screen, the list is a fixed 300 px tall near the top (y=50);
            // otherwise it is centred on screen.
            if (keyboardIsShown)
                _listBox = new ListBoxUniversal((GraphicInstance.Window.Width - field.Rect.Width) / 2, 50, field.Rect.Width, 300, itemHeight);
            else
            {
                // An oversized list is cut to heightLimit minus ((Window.Height/10*8) % 50). For
                // example, a 1024 px window gives 816 % 50 = 16, and 816 - 16 = 800, exactly 16
                // rows.
                if (height > heightLimit) height = heightLimit - GraphicInstance.Window.Height / 10 * 8 % itemHeight;

                _listBox = new ListBoxUniversal((GraphicInstance.Window.Width - field.Rect.Width) / 2, (GraphicInstance.Window.Height - height) / 2, field.Rect.Width, height, itemHeight);
            }
            _listBox.BackColor = Color.Transparent;
            _listBox.SeparatorColor = Theme.Instance.ListBoxSeparatorColor;
            // Kept hidden while it is filled and shown at the end.
            _listBox.Visibled = false;

            // The label offset centres one line of text inside a 60 px band.
            var labelHeight = (int)Fonts.OpenSans16.MeasureString("A").Y;

            // Rows come from dictionary.Fields, which is the same array as records in the only
            // call here.
            foreach (var value in dictionary.Fields)
            {
                var key = $"~~DictionaryRecord_{value.ParentDictionaryKey}_{value.Key}";
                Commons.TryAddToLang(key, value.Values);

                var label = new Label(20, (60 - labelHeight) / 2, Theme.Instance.GetLabelColor(LabelPurpose.ItemPropertyText), Fonts.OpenSans16);
                label.SetText(key);
                // Tag carries the record key, which the selection handler reads back.
                label.Tag = value.Key;

                _listBox.Add(label);
            }

            // Starts scrolled to the top.
            _listBox.MoveThumb(0f);

            // Each FillListBox builds a new list box, so only this handler is attached to it. A
            // pick applies the record, hides the list and sets Commons.CurentTime to 60.
            _listBox.IndexOnChanged += (control, index) =>
            {
                var item = _listBox.Items[index] as Label;

                SelectElementFromDictionary(field, (string)item.Tag, dictionary);
                // Read by Update, which ignores input for one second after this moment.
                _closingListBoxTime = GraphicInstance.TotalMilliseconds;
                _listBox.Visibled = false;
                Commons.CurentTime = 60;
            };

            _listBox.Visibled = true;
        }

        /// <summary> Изменение фона в зависимости от наличия текста в поле ввода. </summary>
        private static void ChangeDisplayBG(DisplayWithTitle field)
            => field.BackColor = string.IsNullOrEmpty(field.Text) ? Theme.Instance.DisplayWithTitleEmptyBg : Theme.Instance.DisplayWithTitleFullBg;
        #endregion

        #region Навигация
        /// <summary> Обработка нажатия по кнопке <see cref="_buttonPay"/>. </summary>

        private void ForwardButtonClick(Control obj)
        {
            //проверка
            foreach (var item in _inputFields)
            {
                // Fields are checked in _inputFields order (dictionary fields first), and the
                // first failing field stops the check.
                int order = (int)item.Tag;
                var idx = PaymentProvider.Item.InputFields.Single(x => x.Order == order);
                // Required fields fail when empty or shorter than MinLength; an empty field with
                // MinLength > 0 triggers both tooltips. On failure the input for that field is
                // reopened and nothing is sent.
                if (idx.IsRequired)
                {
                    bool error = false;
                    if (string.IsNullOrEmpty(item.Text))
                    {
                        _toolTip.Show(item.Rect, "~Поле є обов'язковим", 10000);
                        error = true;
                    }

                    if (idx.MinLength > 0 && idx.MinLength > item.Text.Length)
                    {
                        _toolTip.Show(item.Rect, "~Не менше {0} символів", 10000, idx.MinLength);
                        error = true;
                    }

                    if (error)
                    {
                        InputFieldClick(item);
                        return;
                    }
                }
                else
                {
                    // An optional field also fails when its text is shorter than a positive
                    // MinLength, and that includes an empty field.
                    if (idx.MinLength > 0 && idx.MinLength > item.Text.Length)
                    {
                        _toolTip.Show(item.Rect, "~Необхідно ввести від {0} символів", 10000, idx.MinLength);
                        InputFieldClick(item);
                        return;
                    }
                }
            }

            //после проверку формируем комманду на сервер
            PaymentProvider.CurrentPayment.AdditionalIdents.Clear();

            // Sorted by Tag (Order) ascending. Index i is then paired by position with
            // PaymentProvider.Item.InputFields.ElementAt(i). Convert.ToInt16 throws for Order
            // values above 32767.
            _inputFields.Sort(
                (f1, f2) => Convert.ToInt16(f1.Tag).CompareTo(Convert.ToInt16(f2.Tag)));

            // Collects the shown text of the filled dictionary fields, appended after all
            // per-field entries. For example, a region field with key "12" shown as "North" plus
            // an account "4455" give ["12", "4455", "North"].
            var result = new List<string>();
            for (byte i = 0; i < _inputFields.Count; i++)
            {
                var text = _inputFields[i].Text;
                // Empty fields are sent as "0", which InitInputFields treats as blank when
                // prefilling. A filled dictionary field sends its SelectedKey instead of its text.
                if (string.IsNullOrEmpty(text)) text = "0";
                else if (PaymentProvider.Item.InputFields.ElementAt(i).Dictionary != null)
                {
                    text = _inputFields[i].SelectedKey;
                    result.Add(_inputFields[i].Text);
                }

                // For an Ident-type field, the value is parsed as ulong into CurrentPayment.Ident;
                // non-numeric text leaves Ident unchanged.
                if (PaymentProvider.Item.InputFields.ElementAt(i).FieldType == DetailType.Ident)
                    if (ulong.TryParse(text, out var _result))
                        PaymentProvider.CurrentPayment.Ident = _result;

                #region Если поле не обязательное, но указано его минимальное значения, то возможен ввод менее этого значения, в этом случаем это будет считаться за дефолтное значение
                // This checks the value about to be stored, which can be the "0" placeholder or a
                // dictionary key rather than the typed text.
                if (!PaymentProvider.Item.InputFields.ElementAt(i).IsRequired
                    && PaymentProvider.Item.InputFields.ElementAt(i).MinLength > 0
                    && PaymentProvider.Item.InputFields.ElementAt(i).MinLength > text.Length)
                    text = string.Empty;
                #endregion

                // One entry per field, in Order sequence.
                PaymentProvider.CurrentPayment.AdditionalIdents.Add(text);
            }

            if (result.Count > 0)
                PaymentProvider.CurrentPayment.AdditionalIdents.AddRange(result);

            // Hands the rebuilt AdditionalIdents to CheckContract for sending.
            new CheckContract(null).SendData();
        }
        #endregion

        #region Обновление и отрисовка
        /// <summary> Обновление. </summary>
        internal override void Update(GameTime gameTime)
        {
            //Костыль для устранения удаления введенных данных при закрытии ListBox-а
            if (GraphicInstance.TotalMilliseconds - _closingListBoxTime < 1000) return;

            // While the list box is open it alone receives clicks, so fields and buttons
            // underneath cannot be hit.
            if (_listBox.Visibled && _listBox.Items.Count > 0)
            {
                _listBox.ClickInControl();
                return;
            }

            // Field clicks are checked before the two buttons.
            for (byte i = 0; i < _inputFields.Count; i++)
                _inputFields[i].ClickInControl();

            _buttonBack.ClickInControl();
            _buttonPay.ClickInControl();
        }

        /// <summary> Отрисовка. </summary>
        internal override void Draw(GameTime gameTime)
        {
            // Later draws overlay earlier ones: header and provider labels, then fields, then the
            // buttons only while no on-screen keyboard is shown, then the tooltip, then the list
            // box over a dimmed background on top.
            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            SharedElements.LabelSelectedProviderTitle.Draw(GraphicInstance.SpriteBatch);
            SharedElements.LabelSelectedProviderDescription.Draw(GraphicInstance.SpriteBatch);

            for (byte i = 0; i < _inputFields.Count; i++) _inputFields[i].Draw();

            if (!GlobalInputWithDisplay.IsShown)
            {
                PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);
                _buttonBack.Draw(GraphicInstance.SpriteBatch);
                _buttonPay.Draw(GraphicInstance.SpriteBatch);
            }

            _toolTip.Draw(GraphicInstance.SpriteBatch);

            if (_listBox.Visibled && _listBox.Items.Count > 0)
            {
                ControlUtils.DrawDisabledBG();
                _listBox.Draw(GraphicInstance.SpriteBatch);
            }
        }
        #endregion

        #region  Работа с внешними ресурсами
        /// <summary> Загрузка данных справочника. </summary>
        /// <param name="id"> Код справочника. </param>
        /// <param name="parentKey"> Кодовое название родительского справочника. </param>
        /// <returns> Выполнена ли операция с положительным результатом. </returns>
        private bool DownloadDictionary(int id, string parentKey)
        {
            // One protocol instance is kept for the screen's lifetime.
            if (_paymentProtocol == null) _paymentProtocol = new BillingProtocol();

            AdditionalDictionaryWhole result = null;
            // Get the downloaded dictionary from cache
            if (_allDownloadedDictionaries.ContainsKey(id + "_" + parentKey))
            {
                // Cache key is id + "_" + parentKey. A null parentKey concatenates as empty, so
                // root dictionary 7 is cached as "7_".
                result = _allDownloadedDictionaries[id + "_" + parentKey];
            }
            // Download the dictionary from server
            else
            {
                // The preloader stays up and Commons.CurentTime is set to 120 for the length of
                // the download.
                Preloader.Instance.Show("~Завантаження довідника");
                Commons.CurentTime = 120;
                try
                {
                    // Try to download the dictionary  
                    // 3 is max retry count
                    for (byte i = 0; i < 3; i++)
                    {
                        try
                        {
                            // Up to three attempts; a null result or an exception, which is
                            // logged, moves on to the next attempt.
                            result = _paymentProtocol.LoadAdditionalDictionary(id, parentKey);
                            if (result != null)
                            {
                                result.SelectedParentKey = parentKey;
                                _allDownloadedDictionaries.Add(id + "_" + parentKey, result);
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Error(ex.ToString());
                        }

                        // If the user has left the Enter page, the method stops without the error
                        // dialog; finally still closes the preloader.
                        if (InterfaceSettings.CurentPage != InterfacePage.Enter) return false;
                    }

                    if (result == null)
                    {
                        // After three failed attempts, an error modal is shown and the screen
                        // returns to the operator list.
                        ErrorDictionaryLoading();
                        return false;
                    }
                }
                finally
                {
                    Preloader.Instance.Close();
                }
            }

            // The newest download for a dictionary id replaces the older one, so a child reloaded
            // for a new parent key is what the next click shows.
            if (_actualDictionaries.ContainsKey(result.DictionaryId))
                _actualDictionaries[result.DictionaryId] = result;
            else
                _actualDictionaries.Add(result.DictionaryId, result);
            return true;
        }

        private void ErrorDictionaryLoading()
        {
            // Modal with an OK button and a 10000 timeout, followed at once by navigation to List.
            MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Помилка завантаження довідників", MessageBoxButtons.OK, timeout: 10000);
            InterfaceSettings.SetCurentPage(InterfacePage.List);
        }
        #endregion
    }
}
