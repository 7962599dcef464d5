/*
 * Shows a modal payment-details panel with one row per field of a payment. Show runs on a
 * background thread. It fills the shared _components map from the payment's print data, then
 * builds ordered name/value rows from that map, the item's input fields and configuration. It lays
 * the rows out as label pairs with separator lines, then keeps the panel visible until the close
 * button fires the event or 20 seconds pass. Draw renders the child labels and then the separators
 * stored in _lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Entities;
using Terminal.Mediator;
using Terminal.Providers.Network;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using bool_t = System.Boolean;
using char_t = System.Char;
using byte_t = System.Byte;
using short_t = System.Int16;
using int_t = System.Int32;
using long_t = System.Int64;
using float_t = System.Single;
using sbyte_t = System.SByte;
using uint_t = System.UInt32;
using ushort_t = System.UInt16;
using ulong_t = System.UInt64;
using decimal_t = System.Decimal;
using Terminal.Providers;
using Terminal.Logic.Payments;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Single shared overlay reached through Instance. The private constructor means the static
    /// constructor is the only place an instance is created.
    /// </summary>
    public class ExtendedPaymentDetails : Control
    {
        public static ExtendedPaymentDetails Instance { get; set; }

        static ExtendedPaymentDetails()
        {
            Instance = new ExtendedPaymentDetails();
        }

        /// <summary>
        /// Separator lines in screen coordinates, because Show adds Rect.X and Rect.Y. Show
        /// rebuilds this list and Draw reads it.
        /// </summary>
        List<Rectangle> _lines;
        /// <summary>
        /// Keyed print data that ChequeCreator.PrintData fills on each Show. GetPayer,
        /// GetRecipientCode and GetDataFromPrintData read it afterwards, so it must be filled
        /// before they run.
        /// </summary>
        Dictionary<string, string> _components;
        /// <summary>
        /// Starts unsignaled. The close button sets it to wake the Show thread, which is blocked in
        /// WaitOne.
        /// </summary>
        AutoResetEvent _autoResetEvent;

        /// <summary>
        /// Builds the panel with exactly three fixed children (close button, title, footer). Show
        /// depends on this count, because it deletes everything after index 2 before adding new
        /// rows.
        /// </summary>
        private ExtendedPaymentDetails()
        {
            _lines = new List<Rectangle>(12);
            _autoResetEvent = new AutoResetEvent(false);
            _components = new Dictionary<string, string>(10);
            Rect = new Rectangle(100, 100, 1080, 824);

            var mainPanel = new Panel(0, 0, 1080, 824, PanelType.BackgroundCorner15, ButtonZoomableRadius.Radius15);
            mainPanel.Color = Color.LightGray;

            var closeButton = new Button(mainPanel.Rect.Width - 80, 0, 80, 80, LoaderTextureFont.GetRectangle("CloseSquare"));
            closeButton.Unit = "PaymentDetails";
            closeButton.Name = nameof(ControlNames.Close);
            closeButton.BackColor = Color.Gray;
            // Setting the event lets the waiting Show thread hide the panel at once instead of
            // waiting out its timeout.
            closeButton.OnClickAsync += (obj) => 
            {
                _autoResetEvent.Set();
            };

            var title = new Label(30, 30, Color.Black, Fonts.OpenSansBold20);
            title.Name = nameof(title);
            title.SetText("~ДЕТАЛЬНА ІНФОРМАЦІЯ ПРО ПЛАТІЖ:");

            var footer = new Label(30, Rect.Height - 80, Color.Gray, Fonts.OpenSansSemiBold15);
            footer.Name = nameof(footer);
            footer.SetText("~ТОВ \"ФК \"ПРИКЛАД\", Код ЄДРПОУ: 00000000\nм. Зразкове, вул. Тестова, 1");

            mainPanel.Controls.Add(closeButton);
            mainPanel.Controls.Add(title);
            mainPanel.Controls.Add(footer);
            Controls.Add(mainPanel);

            Visibled = false;
        }

        /// <summary>
        /// Returns at once; the work runs on a new thread. Two calls in quick succession run two
        /// threads that share _lines, _components and the panel's children.
        /// </summary>
        public void Show(Entities.Payment payment)
        {
            new Thread
            (
                () =>
                {
                    try
                    {
                        // Clears the separators left by the previous Show; otherwise old lines
                        // would be drawn under the new rows.
                        _lines.Clear();

                        var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);

                        // Picks the template for the current language and falls back to the "UA"
                        // one when none matches.
                        var chequeTemplate = ApplicationConfig.Instance.ChequeTemplate.Templates.FirstOrDefault(x => x.Language == ControlUtils.GlobalLang);
                        
                        if (chequeTemplate == null)
                            chequeTemplate = ApplicationConfig.Instance.ChequeTemplate.Templates.FirstOrDefault(x=>x.Language== "UA");

                        var targetFromTemplate = chequeTemplate.Targets.FirstOrDefault(x => x.Target == "Payer");
                        var defaultForPayer = chequeTemplate.Default.FirstOrDefault(x => x.Key == "Payer");

                        var inputFields = item.InputFields.ToArray();

                        var components = new Dictionary<string, string>(12);

                        // A payment counts as a card payment only if the item has an IMEI input
                        // field and the print data has an "AcquirerId" target. Card payments get
                        // an acquirer row instead of the recipient code, account and bank rows.
                        var isCreditCard = item.InputFields != null
                                           && item.InputFields.Any(x=> x.FieldType == DetailType.IMEI)
                                           && payment.PrintData != null
                                           && payment.PrintData.Any(x=>x.Target== "AcquirerId");
                       
                        _components.Clear();

                        string payer = null;
                        string paymentPurpose;
                        // Fills _components from the print data and can set payer through the ref
                        // argument. GetPayer later uses that payer as a fallback.
                        ChequeCreator.PrintData(_components, payment.PrintData, payment.AdditionalIdents.ToArray(), ControlUtils.GlobalLang, ref payer,false);

                        // Pairs the i-th identifier with the i-th input field and stops when the
                        // fields run out. With 3 identifiers and 2 fields, only the first two
                        // identifiers become rows. Fields with Order -1 are skipped, and each row
                        // key carries the item id and the field's Order.
                        for (byte_t i = 0; i < payment.AdditionalIdents.Count; i++)
                        {
                            if (inputFields.Length <= i || payment.AdditionalIdents.Count <= i)
                                break;

                            if (inputFields[i].Order == -1)
                                continue;

                            components.Add($"~~InputFieldsName_{payment.ItemId}_{inputFields[i].Order}", payment.AdditionalIdents[i]);
                        }

                        components.Add("~Номер ПТКС", ApplicationConfig.Instance.Point.DisplayPointId.ToString());

                        components.Add("~Найменування Платіжної системи", "ВПС \"ExamplePay\"");
                            
                        // When authorized, the payer is the open basket's PayerIdent, or the
                        // current payment's if no basket is open. Otherwise GetPayer derives it
                        // from the print data and the template.
                        var name = Commons.IsAuthorized()? PaymentLogicBasket.IsOpenedBasket? PaymentLogicBasket.GetBasket().PayerIdent:PaymentProvider.CurrentPayment.PayerIdent
                            :GetPayer(payment.PrintData, payment.AdditionalIdents.ToArray(), targetFromTemplate, defaultForPayer, payer);

                        components.Add("~Найменування (ідентифікатор) платника", name);

                        components.Add("~Найменування (ідентифікатор) отримувача", GetRecipientName(item, _components, chequeTemplate,
                                                                                     payment.PrintData, payment.AdditionalIdents.ToArray(),isCreditCard));
                        if (!isCreditCard)
                        {
                            components.Add("~Код за ЄДРПОУ (РНОКПП) отримувача", GetRecipientCode(payment.ItemId));

                            components.Add("~Номер рахунку отримувача", GetDataFromPrintData("RecipientAccount"));
                            components.Add("~Надавач платіжних послуг отримувача", GetDataFromPrintData("RecipientBankName"));
                        }
                        else
                        {
                            components.Add("~Еквайр", GetDataFromPrintData("RecipientBankName"));
                        }

                        // Prefers the purpose taken from the print data. Only when it is absent or
                        // empty does it build one from the template and identifiers.
                        if (!_components.TryGetValue("PaymentPurpose", out paymentPurpose)
                        || string.IsNullOrEmpty(paymentPurpose))
                        {
                            paymentPurpose = ChequeCreator.GetPaymentPurpose(components, "PaymentPurpose", payment.AdditionalIdents.ToArray(), chequeTemplate, payment.ItemId, false);
                        }

                         components.Add("~Призначення платежу/Зміст операції", paymentPurpose);

                         components.Add("~Дата валютування", GetDataFromPrintData("ValuteDate"));
                         components.Add("~Дата виконання", GetDataFromPrintData("ExecuteDate"));

                        // Keeps the first three fixed children and drops every row label added by
                        // an earlier Show.
                        Controls[0].Controls.RemoveRange(3,Controls[0].Controls.Count-3);

                        // Rows start 100 px below the panel top, under the title.
                        int_t positionY = 100;

                        var fNameF = Fonts.OpenSansBold15;
                        var fValueF = Fonts.OpenSans15;

                        // Each non-empty entry becomes a row with the name at x=30 (400 px wide)
                        // and the value at x=460 (590 px wide). Names are measured, wrapped and
                        // drawn with fValueF, and values with fNameF, so each wrap matches the
                        // font its label uses.
                        foreach (var str in components.Keys)
                        {
                            if (string.IsNullOrEmpty(components[str]))
                                continue;
                            
                            var fName = str;
                            int_t fNameW = 400;
                            int_t fValueW = 590;
                            if (fValueF.MeasureString(str).X > fNameW)
                                fName = ControlHelper.TextBlockLeftAlign(fName, fNameW, fValueF);

                            var fValue = components[str];
                            if (fNameF.MeasureString(fValue).X > fValueW)
                                fValue = ControlHelper.TextBlockLeftAlign(fValue, fValueW, fNameF);

                            Label nameLbl; 
                            Label valueLbl;

                            int_t yDif;
                            // When the two text blocks differ in height by more than 1 px, the
                            // taller one sets the row height and the shorter one is centred beside
                            // it. For example, a 44 px two-line name beside a 22 px value puts the
                            // value 11 px lower.
                            if (Math.Abs(fValueF.MeasureString(fName).Y - fNameF.MeasureString(fValue).Y) > 1)
                            {
                                if (fValueF.MeasureString(fName).Y > fNameF.MeasureString(fValue).Y)
                                {
                                    yDif = (int_t)fValueF.MeasureString(fName).Y;
                                    nameLbl = new Label(30, positionY, Color.Black, fValueF);
                                    valueLbl = new Label(fNameW + 60, positionY + (int_t)(fValueF.MeasureString(fName).Y - fNameF.MeasureString(fValue).Y) / 2, Color.Black, fNameF);
                                }
                                else
                                {
                                    yDif = (int_t)fValueF.MeasureString(fValue).Y;
                                    valueLbl = new Label(fNameW + 60, positionY, Color.Black, fNameF);
                                    nameLbl = new Label(30, positionY + (int_t)(fNameF.MeasureString(fValue).Y - fValueF.MeasureString(fName).Y) / 2, Color.Black, fValueF);
                                }
                            }
                            else
                            {
                                valueLbl = new Label(fNameW + 60, positionY, Color.Black, fNameF);
                                nameLbl = new Label(30, positionY, Color.Black, fValueF);
                                // Equal heights give a one-line row, measured with the single
                                // character "A".
                                yDif = (int_t)fValueF.MeasureString("A").Y;
                            }

                            // The separator sits 4 px below the row, and the next row starts 11 px
                            // below the row's bottom, which leaves 7 px under the line.
                            _lines.Add(new Rectangle(Rect.X + 30, Rect.Y + positionY + yDif + 4, 1020, 1));
                            positionY = positionY + yDif + 11;

                            nameLbl.SetText(fName);
                            valueLbl.SetText(fValue);

                            Controls[0].Controls.Add(nameLbl);
                            Controls[0].Controls.Add(valueLbl);
                        }
                        // Drops the separator after the final row so no line is drawn below the
                        // last entry.
                        _lines.RemoveAt(_lines.Count - 1);

                        // Stays visible until the close button sets the event or 20000 ms pass,
                        // then hides itself. Any exception in building the rows is reported
                        // through SendBug instead of ending the process.
                        Visibled = true;
                        _autoResetEvent.WaitOne(20000);
                        Visibled = false;
                    }
                    catch (Exception e)
                    {
                        NetworkCommons.SendBug(e, true, "Не вдалось сформувати деталі платежу");
                    }
                }
            )
            {
                // A background thread does not keep the process alive if the application exits
                // while the panel waits.
                IsBackground = true,
                Name = $"{Thread.CurrentThread.Name}/t_224"
            }.Start();
        }

        /// <summary>
        /// A "UserAccount" entry in _components overrides the payer from PrintData, and a non-empty
        /// result goes through the template's payer target. If the result is still empty, the
        /// template default is used, with each {key} replaced from _components. With a default of
        /// "{A} {B}" and only A="x" present, the result is "x {B}". A null result becomes "".
        /// </summary>
        string GetPayer(DataForPrint[] dataForPrints, string[] additionalIdents, DataForPrint targetFromTemplate, ChequeDefaultsForTarget defaultForPayer, string payer)
        {
            if (_components.TryGetValue("UserAccount", out string account))
                payer = account;
            if (!string.IsNullOrEmpty(payer))
                payer = ChequeCreator.PayerProcessingViaTargetInTemplate(targetFromTemplate, _components, payer);

            if (string.IsNullOrEmpty(payer))
                if (defaultForPayer != null)
                {
                    payer = defaultForPayer.Value;
                    string[] strs = ChequeCreator.GetKeyWords(payer);
                    if (strs != null)
                        for (byte_t k = 0; k < strs.Length; k++)
                            if (_components.ContainsKey(strs[k]))
                                payer = payer.Replace("{" + strs[k] + "}", _components[strs[k]]);
                }

          payer = payer ?? "";
            
            return payer;
        }

         /// <summary>
         /// Tries sources in this order and returns the first that yields a name. A card payment
         /// returns the first identifier. Next comes a non-empty "RecipientName" print-data value,
         /// then the dictionary recipient's company name. For IMEI items, the template's
         /// "Recipient" target is filled in. Otherwise the name is built by
         /// ChequeCreator.BuildRecipient.
         /// </summary>
         public static string GetRecipientName(Item item,Dictionary<string, string> components, ChequeTemplate template, DataForPrint[] dataForPrints, string[] details,bool creditCard)
        {
            if (creditCard)
                return details[0];
           

           bool_t qrCode= dataForPrints !=null &&  dataForPrints.Any(x => x.Target == "RecipientName") &&
                   !string.IsNullOrEmpty(dataForPrints.First(x => x.Target == "RecipientName").Value);
            
            if (qrCode) return dataForPrints.First(x => x.Target=="RecipientName").Value; 

            var payeeData = ApplicationConfig.Instance.Dictionaries.GetRecipient(item.Id);
            if (payeeData != null && !string.IsNullOrEmpty(payeeData.CompanyName))
                return payeeData.CompanyName;

            string rn;
            if (item.InputFields.Any(x => x.FieldType == DetailType.IMEI))
            {
                DataForPrint recip = template.Targets.FirstOrDefault(x => x.Target == "Recipient");

                if (recip != null)
                {

                    bool qrCode2=  dataForPrints !=null &&  dataForPrints.Any(x => x.Target == "Recipient") &&
                    !string.IsNullOrEmpty(dataForPrints.First(x => x.Target == "Recipient").Value);
                    // The search value is the print data's "Recipient" value when non-empty.
                    // Otherwise it is the first identifier that has 16 characters, starts with '4'
                    // or '5' and parses as a long, or null if none matches.
                    var search = qrCode2? dataForPrints.First(x => x.Target == "Recipient").Value : details.FirstOrDefault(x =>
                            x.Length == 16 && (x.StartsWith("4", StringComparison.Ordinal) || x.StartsWith("5", StringComparison.Ordinal)) && long_t.TryParse(x, out var _));

                    // Substitutes {Value} first, then any other {key} placeholders that are
                    // present in components. Keys not found in components stay as literal braces.
                    rn = recip.Value.Replace("{Value}", search);
                    var strs2 = ChequeCreator.GetKeyWords(rn);

                    if (strs2 != null)
                        for (byte_t k = 0; k < strs2.Length; k++)
                            if (components.ContainsKey(strs2[k]))
                                rn = rn.Replace("{" + strs2[k] + "}", components[strs2[k]]);

                    if (!string.IsNullOrEmpty(rn))
                        return rn;
                }
            }
            

            // All five recipient entries must be present and non-empty to build the recipient from
            // print data. If any one is missing, the dictionary recipient for the item is used
            // instead.
            if (!components.ContainsKey("RecipientCode") || string.IsNullOrEmpty(components["RecipientCode"]) 
            || !components.ContainsKey("RecipientBankName") || string.IsNullOrEmpty(components["RecipientBankName"])
            || !components.ContainsKey("RecipientBankCode") || string.IsNullOrEmpty(components["RecipientBankCode"])
            || !components.ContainsKey("RecipientAccount") || string.IsNullOrEmpty(components["RecipientAccount"])
            || !components.ContainsKey("RecipientName") || string.IsNullOrEmpty(components["RecipientName"]))
            {
                rn = ChequeCreator.BuildRecipient(item.Id, components, details, ApplicationConfig.Instance.Dictionaries.GetRecipient(item.Id));
            }
            else
            {
                RecipientData rd=new RecipientData
                {
                    BankName = components["RecipientBankName"],
                    BankCode = components["RecipientBankCode"],
                    CheckingAccount = components["RecipientAccount"],
                    CompanyName = components["RecipientName"],
                    RecipientCode = components["RecipientCode"]
                };

                rn = ChequeCreator.BuildRecipient(item.Id, components, details,rd);
            }
            
            // Guarantees a non-null string, so the row is simply skipped when nothing was found.
            rn = rn ?? "";
            return rn;
        }

        /// <summary>
        /// Prefers the code from print data, then the dictionary recipient's code, and returns ""
        /// when neither exists so the row is hidden.
        /// </summary>
        string GetRecipientCode(int_t itemId)
        {
            if (_components.TryGetValue("RecipientCode", out string code))
                return code;
          RecipientData rd = ApplicationConfig.Instance.Dictionaries.GetRecipient(itemId);
            return rd?.RecipientCode == null ? "" : rd.RecipientCode;
        }

        /// <summary>
        /// A missing key yields "", which makes Show skip that row.
        /// </summary>
        string GetDataFromPrintData(string key)
        {
            if (_components.TryGetValue(key, out string code))
                return code;
            
            return "";
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Draws nothing while hidden. When visible, it dims the screen behind the panel, draws the
        /// child controls, then draws each separator as a 1 px black horizontal line from its X to
        /// its Right edge.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
           
            if (Visibled)
            {
                ControlUtils.DrawDisabledBG();

                base.Draw(spriteBatch);

                int_t count = _lines.Count;
                for (int_t i = 0; i < count; i++)
                {
                     Primitives2D.DrawLine(spriteBatch, _lines[i].X, _lines[i].Y, _lines[i].Right, _lines[i].Y, Color.Black, 1f);
                }
            }
        }

        /// <summary>
        /// Hidden panels never claim clicks, so input passes to the screen beneath.
        /// </summary>
        public override bool ClickInControl()
        {
            return Visibled && base.ClickInControl();
        }

        /// <summary>
        /// Offset and SetPosition do nothing, so the panel stays at the (100, 100) position set in
        /// the constructor.
        /// </summary>
        public override void Offset(int_t x, int_t y)
        { }

        public override void SetPosition(int_t x, int_t y)
        { }
    }
}
