using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Providers;
using Terminal.Providers.Hardware;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Security;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
	internal class FindOperator : Screen
	{
		public static FindOperator Instance { get; }

		static FindOperator()
		{
			try
			{
				Instance = new FindOperator();
			}
			catch (System.Exception e)
			{
				Logs.AppError.Fatal(e.ToString());
				throw;
			}
		}

		private FindOperator() : base(InterfacePage.FindOperator)
		{
			int y_ = PanelsHelper.Title.Rect.Y + (PanelsHelper.Title.Rect.Height - (int) Fonts.OpenSans26.MeasureString("A").Y) / 2;
			_title = new Label(30, y_, Theme.Instance.GetLabelColor(LabelPurpose.SelectedTitle), Fonts.OpenSans26);
			_title.SetText("~Пошук оператора");

			_buttonPrev = new ButtonZoomable(-10, 250, 80, 70, ButtonZoomableRadius.Radius10) { Unit = "FindOperator", Name = "StepBackward", Font = Fonts.OpenSans18, Visibled = false };
			_buttonPrev.UsualBackColor = new Color(_buttonPrev.UsualBackColor, 220);
			_buttonPrev.PressedBackColor = new Color(_buttonPrev.PressedBackColor, 220);
			Image img = new Image(15, 20, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Arrow")) { Angle = -90f };
			_buttonPrev.SetImage(img, ButtonZoomable.ImageAlign.Left);
			_buttonPrev.OnClickAsync += SwitchItemsLeft;

			_buttonNext = new ButtonZoomable(1210, 250, 80, 70, ButtonZoomableRadius.Radius10) { Unit = "FindOperator", Name = "StepForward", Font = Fonts.OpenSans18, Visibled = false };
			_buttonNext.UsualBackColor = new Color(_buttonNext.UsualBackColor, 220);
			_buttonNext.PressedBackColor = new Color(_buttonNext.PressedBackColor, 220);
			img = new Image(15, 20, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Arrow")) { Angle = 90f };
			_buttonNext.SetImage(img, ButtonZoomable.ImageAlign.Right);
			_buttonNext.OnClickAsync += SwitchItemsRight;

			_keyboardPanelDest = new Rectangle(0, 426, GraphicInstance.Window.Width, 544);
			_keyboardPanelTopSource = LoaderTextureFont.GetRectangle("BackgroundTopLayer");
			_keyboardPanelTopSource.X += 200;
			_keyboardPanelTopSource.Width -= 500;
			_keyboardPanelTopSource.Y += 256;
			_keyboardPanelTopSource.Height -= 356;

			_buttonBack = new ButtonZoomable(30, 446, 320, 91, ButtonZoomableRadius.Radius20) { Unit = "FindOperator", Name = "ToHome", Font = Fonts.OpenSans24 };
			_buttonBack.SetText("~НАЗАД");
			_buttonBack.SetSecondaryText("~До списку операторів");
			_buttonBack.OnClickAsync += obj =>InterfaceSettings.SetCurentPage(InterfacePage.Home, null);

			_schorcuts = new List<Control>();

			_display = new Display(370, 446, 881, 91, 0xFF, null)
			{
				UseCursor = true,
				UseResetButton = true,
				TextAlign = Align.Left,
				Font = Fonts.OpenSans26,
			};
			_display.OnClickReset += obj =>
			{
				_schorcuts.Clear();
				_buttonNext.Visibled = _buttonPrev.Visibled = false;
			};
			_keyboard = new KeyboardBig(550)
			{
				Language = KeyboardLanguage.En,
			};
			_keyboard.OnClick += (obj, text) => KeyboardClick(text);
			
			_findThread = null;
		}

		internal override bool Initialize(object parameter)
		{
			// A fresh search with no open basket resets the id held in BillingProtocol.DiiaId.
			if (!PaymentLogicBasket.IsOpenedBasket)
				BillingProtocol.DiiaId = 0;
			_syncAction = null;
			Control.FocusedTextEditor = _display;
		    _buttonNext.Visibled=false;
		    _buttonPrev.Visibled = false;
			_display.Text = string.Empty;
			_schorcuts.Clear();
			_keywords = new string[0];
			return true;
		}

		internal override void Remove(InterfacePage nextPage)
		{
			if (_findThread != null && _findThread.IsAlive)
				Preloader.Instance.Close();
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		private void SwitchItemsRight(Control control)
		{
			// Right paging only works once the last card sits at 1080 or beyond, that is when some
			// card is still off the right edge. The list holds two controls per item, so the count
			// of 7 is reached by 4 items.
			if(_schorcuts.Count < 7 || _schorcuts[_schorcuts.Count - 1].Rect.X < 1080)
				return;
			_buttonNext.Enabled = false;
			const int sp = 5;
			try
			{
				// On a slow frame rate the row jumps at once. It moves the last card left in steps
				// of 212, at most 6 steps (one screen of cards), and stops at the step that brings
				// it under 1080.
				if (GraphicInstance.FPS < 40)
				{
					int x = _schorcuts[_schorcuts.Count - 1].Rect.X;
					for (int i = 0; i < 6; i++)
					{
						x -= 212;
						if (x < 1080) { _buttonNext.Visibled = false; break;}
					}
					int ofs = x - _schorcuts[_schorcuts.Count - 1].Rect.X;
					foreach (Control s in _schorcuts)
						s.Offset(ofs, 0);
					return;
				}
				// Animated path: 5 px every 3 ms, at most 1265 px, and it stops as soon as the
				// last card passes 1080. The final -2 px then lines the cards up on the 212 px
				// grid.
				for (int i = 0; i <= 1265; i += sp)
				{
					foreach (Control s in _schorcuts)
						s.Offset(-sp, 0);
					if (_schorcuts[_schorcuts.Count - 1].Rect.X < 1080)
					{
						_buttonNext.Visibled = false;
						break;
					}
					Thread.Sleep(3);
				}
				foreach (Control s in _schorcuts)
					s.Offset(-2, 0);
			}
			finally
			{
				// Once moved right there is always something to the left, so Prev is shown even
				// when Next was hidden above.
				_buttonPrev.Visibled = true;
				_buttonNext.Enabled = true;
			}	
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		private void SwitchItemsLeft(Control control)
		{
			// Mirrors SwitchItemsRight: left paging is possible only while the first card is at 14
			// or less, i.e. pushed left of its 15 px home.
			if (_schorcuts.Count < 7 || _schorcuts[0].Rect.X > 14)
				return;
			_buttonPrev.Enabled = false;
			const int sp = 5;
			try
			{
				if (GraphicInstance.FPS < 40)
				{
					int x = _schorcuts[0].Rect.X;
					for (int i = 0; i < 6; i++)
					{
						x += 212;
						// 13, not 14, is the stop test here, so after the jump the first card ends
						// at 14 or more and the row does not drift past its home.
						if (x > 13) {_buttonPrev.Visibled = false; break;}
					}
					int ofs = x - _schorcuts[0].Rect.X;
					foreach (Control s in _schorcuts)
						s.Offset(ofs, 0);
					return;
				}
				for (int i = 0; i <= 1265; i += sp)
				{
					foreach (Control s in _schorcuts)
						s.Offset(sp, 0);
					if (_schorcuts[0].Rect.X > 13)
					{
						_buttonPrev.Visibled = false;
						break;
					}
					Thread.Sleep(3);
				}
				// Together with the stop at >13 this puts the first card back near its 15 px
				// starting spot.
				foreach (Control s in _schorcuts)
					s.Offset(2, 0);
			}
			finally
			{
				_buttonPrev.Enabled = true;	
				_buttonNext.Visibled = true;
			}			
		}

		private void KeyboardClick(string text)
		{
		    _buttonNext.Visibled = _buttonPrev.Visibled = false;
			// Thread.Abort only works on .NET Framework; on .NET the older search ends on its own.
#if NETFRAMEWORK
			if (_findThread != null && _findThread.IsAlive) _findThread.Abort();
#endif
			Thread.Sleep(100);
			// Each key press aborts any running search and starts a new one, so only the latest
			// text is searched; the 100 ms pause gives the aborted thread time to unwind before
			// the display is touched again.
			_findThread = new Thread(() =>
			{
				try
				{
					switch (text)
					{
						case "del":
						  _display.Backspace();
						  break;
						default:
						  if(!string.IsNullOrEmpty(text)) _display.InsertSymbol(text[0]);
						  break;
					}
					if (_display.Text.Length == 0)
					{
						_schorcuts.Clear();
					    return;
					}
					
					Find(_display.Text.Trim());
				}
				catch(ThreadAbortException){}
				catch (Exception e)
				{
					Logs.AppError.Warning(e.ToString());
				}
			});
			_findThread.IsBackground = true;
			_findThread.Name = Thread.CurrentThread.Name + "/t_185";
			_findThread.Priority = ThreadPriority.BelowNormal;
			_findThread.Start();
		}

		private void Find(string text)
		{
			text = text.ToLower();
			
			if(InterfaceSettings.CurentPage != InterfacePage.FindOperator)
				return;
			try
			{
				Preloader.Instance.Show();
				Item[] items = ApplicationConfig.Instance.Dictionaries.Dictionary.Items
					.Where(item => !item.Types.Contains(TypeItemList.IsServiceForOtherServices) && 
					               (item.Name("UA").ToLower().StartsWith(text) || item.Name("RU").ToLower().StartsWith(text) || item.Name("EN").ToLower().StartsWith(text))).ToArray();

				// Prefix matches on the UA, RU or EN name come first; tag matches only fill the
				// rest, up to 200 items in all, and an item already listed by name is not added
				// twice.
				if (items.Length < 200)
				{
					List<Item> itList = new List<Item>(50);
					itList.AddRange(items);
					// Passing 200 - items.Length caps the tags looked at, not the items returned;
					// tags whose item is missing or hidden still use up a slot.
					Item[] temp = NameContainsItems(200 - items.Length);
					for (int i = 0; i < temp.Length; i++)
					{
						if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0 && temp[i].Types.Contains(TypeItemList.IsGameItem))
							continue;
						if (itList.Count == 0 || itList.SingleOrDefault(o => o.Id == temp[i].Id) == null)
							itList.Add(temp[i]);
					}
					items = itList.ToArray();
				}

				// With an open basket that already holds nominals, game items are removed from the
				// whole list, not just from the tag matches skipped above.
				if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
					items = items.Where(e => !e.Types.Contains(TypeItemList.IsGameItem)).ToArray();

			    int y = 220;
				List<Control> tempSchorcut = new List<Control>(100);
				for (int i = 0; i < items.Length; i++)
				{
					int bt = items[i].Id;
					// Each card is 212 px wide including the gap and starts at 15, so item 0 is at
					// 15, item 1 at 227 and item 6 at 1287, just past the 1280 px screen; this is
					// why paging needs more than 6 items.
					int x = 15 + 212 * i;
					ProviderButton button = items[i].ImageGroup != null && items[i].ImageGroup.Images != null && items[i].ImageGroup.Images.Length > 1
						? new ProviderButton(x, y, items[i].ImageGroup.Images, items[i].ImageGroup.Interval, items[i].Id.ToString(), false, items[i].Name("UA"))
						: new ProviderButton(x, y, items[i].Image, items[i].Id.ToString(), false, items[i].Name("UA"));
					button.OnClickButtonAsync += obj => OnSelectItem(bt);
					tempSchorcut.Add(button);
					
					const string key = "~~ItemName_";
					string keyName = key + items[i].Id;
					Commons.TryAddToLang(keyName, items[i].Names, true);
					Label name = new Label(x + 3, y + 135, Theme.Instance.GetLabelColor(LabelPurpose.Title), Fonts.OpenSans12);
					name.SetSpecialFormatter(arg => LabelTextFormatting(arg, 190, Fonts.OpenSans12));
					name.SetText(keyName);
					tempSchorcut.Add(name);
					// Stops after 200 items, that is 400 controls, two per item: button and name
					// label.
					if (i == 199)
					{
						break;
					}
				}
				_syncAction = () =>
				{
					_schorcuts.Clear();
					if (tempSchorcut.Any())
						_schorcuts.AddRange(tempSchorcut);
				};

			    _buttonPrev.Visibled = false;
			    _buttonNext.Visibled = items.Length > 6;
			}
			finally
			{
				Preloader.Instance.Close();
			}
		}

		private string LabelTextFormatting(string text, int maxLength, SpriteFont font)
		{
			if (string.IsNullOrEmpty(text)) return string.Empty;
			text = text.Replace(".", ". ").Replace("  ", " ");
			text = ControlHelper.TextBlockLeftAlignWithHyphens(text, maxLength, font);
			string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			string result = string.Empty;
			if (lines.Length > 2)
			{
				string tmpLine = lines[1][lines[1].Length - 1] == '-' ? lines[1].Substring(0, lines[1].Length - 1) : lines[1];
				result = lines[0] + '\n' + tmpLine + "...";
			}
			else if (lines.Length == 2)
				result = lines[0] + '\n' + lines[1];
			if (lines.Length == 1)
				result = lines[0];
			return result;
		}

		private Item[] NameContainsItems(int limit)
		{
			List<Item> result = new List<Item>();
			ItemsTag[] tags = ApplicationConfig.Instance.ItemTagsForSearch.ToList().FindAll(TagStartWith).ToArray();
			if (tags.Length == 0)
				return result.ToArray();
			Sort(tags);
			for (byte i = 0; i < tags.Length; i++)
			{
				if (i == limit)
					break;
				Item tempItem = ApplicationConfig.Instance.Dictionaries.Dictionary.Items.SingleOrDefault(x => x.Id == tags[i].ItemId && !x.Types.Contains(TypeItemList.IsServiceForOtherServices));
				if (tempItem != null)
					result.Add(tempItem);

			}
			return result.ToArray();
		}

		private bool TagStartWith(ItemsTag tag)
		{
			// Besides filtering, this sets _keywords and raises tag.Rate as a side effect; Sort
			// depends on both being set first.
			if (ApplicationConfig.Instance.Dictionaries.Dictionary.Items.SingleOrDefault(a => a.Id == tag.ItemId) == null) return false;
			List<string> Words = _display.Text.ToLower().Trim().Split(' ').ToList();
			if (Words.Count > 1)
			{
				// Index i keeps counting after RemoveAt, so two short words in a row leave the
				// second one in place. Only neighbouring duplicates are removed.
				for (byte i = 0; i < Words.Count; i++)
				{
					if (Words[i].Length < 2)
						Words.RemoveAt(i);
				}
				for (byte i = 0; i < Words.Count - 1; i++)
				{
					if (Words[i] == Words[i + 1])
						Words.RemoveAt(i + 1);
				}
			}
			_keywords = Words.ToArray();
			// For several words a tag matches if any of its tag strings contains any word; Rate
			// counts every such hit and is used for ranking.
			if (Words.Count > 1)
			{
				tag.Rate = 0;
				foreach (string st in tag.Tags)
				{
					foreach (string word in Words)
					{
						if (st.ToLower().Contains(word))
						{
							tag.Rate += 1;
						}
					}
				}
				if (tag.Rate > 0)
				{
					return true;
				}
			}
			else
			{
				// A single word, or a single word left after filtering, must appear as a substring
				// of at least one tag string.
				string keyword = _keywords[0];
				foreach (string st in tag.Tags)
				{
					if (st.ToLower().Contains(keyword))
						return true;
				}
			}
			return false;
		}

		private void Sort(ItemsTag[] tags)
		{
			bool IsSorted;
			// Several keywords: bubble sort by Rate, highest first.
			if (_keywords.Length > 1)
			{
				do
				{
					IsSorted = false;
					for (int i = 1; i < tags.Length; i++)
						if (tags[i].Rate > (tags[i - 1].Rate))
						{
							ItemsTag temp = tags[i - 1];
							tags[i - 1] = tags[i];
							tags[i] = temp;
							IsSorted = true;
						}
				}
				while (IsSorted);
				return;
			}

			// Single keyword: first each tag's strings are reordered so that the string with the
			// earliest match comes first, then tags are ordered by where the keyword falls in that
			// first string. A string with no match gives -1 and so goes before matching ones.
			string keyword = _keywords[0].ToLower();

			for (int i = 0; i < tags.Length; i++)
			{
				do
				{
					IsSorted = false;
					for (byte j = 1; j < tags[i].Tags.Length; j++)
					{
						// IndexOf > 0 leaves out a match at position 0, so a string that starts
						// with the keyword is never moved forward by this pass.
						if (tags[i].Tags[j].ToLower().IndexOf(keyword) > 0 && tags[i].Tags[j].ToLower().IndexOf(keyword) < tags[i].Tags[j - 1].ToLower().IndexOf(keyword))
						{
							string temp = tags[i].Tags[j - 1];
							tags[i].Tags[j - 1] = tags[i].Tags[j];
							tags[i].Tags[j] = temp;
							IsSorted = true;
						}
					}
				}
				while (IsSorted);
			}

			do
			{
				IsSorted = false;
				for (int i = 1; i < tags.Length; i++)
					if (tags[i].Tags[0].ToLower().IndexOf(keyword) < (tags[i - 1].Tags[0].ToLower().IndexOf(keyword)))
					{
						ItemsTag temp = tags[i - 1];
						tags[i - 1] = tags[i];
						tags[i] = temp;
						IsSorted = true;
					}
			}
			while (IsSorted);

			return;
		}
		
		private async void OnSelectItem(int id)
		{
			Logs.Payments.Info($"Выбрали Item {id}");
			PaymentProvider.Item = null;

			// These ids are mapped to another dictionary item before the checks below, so the
			// button id and the item finally used can differ.
			switch (id)
			{
				case 1: PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(205); break;
				case 6: PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(274); break;
				case 312: PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(405); break;
				case 406: PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(238); break;
				case 190: PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(385); break;

				case 239: PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(276); break;
				case 226: PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(275); break;
				case 1326: PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(2092); break;
				case 1325: PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(2093); break;
			}

			if (PaymentProvider.Item == null) PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(id);

			// The item is read again by its final id so that later checks and the payment use the
			// resolved item.
			id = PaymentProvider.Item.Id;

			PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(id);

			// With change left in the basket, game items (all but item 2931) and washing items
			// cannot be chosen.
			if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0 && 
				((PaymentProvider.Item.Types.Contains(TypeItemList.IsGameItem) && PaymentProvider.Item.Id != 2931) ||
                  Commons.IsWashing(PaymentProvider.Item.Types)))
			{
				MessageBox.Show(SharedElements.MessageBoxTitle, "~Даний сервіс заборонений для решти.\nБудь ласка, виберіть інший", MessageBoxButtons.Ok, timeout: 6000);
				return;
			}

			int[] existingAdditionalDictionariesIds = TotalStorage.Instance.AdditionalDictionariesData.GetExistingDictionaries();
			foreach(var inputField in PaymentProvider.Item.InputFields)
			{
				// An offline dictionary that an input field needs must already be stored on this
				// kiosk, or the item cannot be paid.
				if (inputField.Dictionary!=null &&(inputField.Dictionary.IsOnline == false && !existingAdditionalDictionariesIds.Contains(inputField.Dictionary.DictionaryId)))
				{
					Logs.Main.Warning("Справочник {0} не готов", inputField.Dictionary.DictionaryId);
				    SharedElements.MissingOfflineDictionary(inputField.Dictionary.DictionaryId);
				    return;
				}
			}

			Operator oper = ApplicationConfig.Instance.Dictionaries.Dictionary.Operators.SingleOrDefault(x => x.Id == PaymentProvider.Item.OperatorId);
			Terminal.Entities.Service service = ApplicationConfig.Instance.Dictionaries.Dictionary.Services.SingleOrDefault(x => x.Id == PaymentProvider.Item.ServiceId);
			if(service == null || oper == null)
				ClientMQ.Instance.Send(EventCreator.Main, EventType.Error, $"Item {id} не прив'язаний до оператора чи до сервісу");
			// A missing parent operator or service is also reported to the queue above; the
			// customer sees the same "unavailable" message either way.
			if (oper == null || service == null || oper.Status == ItemStatus.Block || service.Status == ItemStatus.Block || PaymentProvider.Item.Status == ItemStatus.Block)
			{
				if (oper == null)
					Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как отсутствует родительский оператор в локальной БД");
				else if (oper.Status == ItemStatus.Block)
					Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как родительский оператор в локальной БД заблокирован");

				if (service == null)
					Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как отсутствует родительский сервис в локальной БД");
				else if (service.Status == ItemStatus.Block)
					Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как родительский сервис в локальной БД заблокирован");
				if (PaymentProvider.Item.Status == ItemStatus.Block)
					Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как он в локальной БД заблокирован");
				
				MessageBox.Show(SharedElements.MessageBoxTitle, "~Дана послуга тимчасово недоступна\n\nСпробуйте скористуватись пізніше", MessageBoxButtons.Ok, timeout: 6000);
				return;
			}

			PaymentProvider.CurrentPayment = new Terminal.Entities.Payment();
			PaymentProvider.CurrentPayment.ItemId = PaymentProvider.Item.Id;
			PaymentProvider.CurrentPayment.Created = DateTime.Now;

			if (PersonalPaymentLogic.IsOpenedSession)
			{
				PaymentProvider.CurrentPayment.Ident = PersonalPaymentLogic.Ident;
				PaymentProvider.CurrentPayment.Type = PaymentType.Personal;
			}

			if (Commons.IsWashing(PaymentProvider.Item.Types))
			{
				Preloader.Instance.Show("~Перевірка зв'язку з пристроєм...");
				// A negative quantity from the washing device counts as no response.
				if (Equipment.Instance.Washing == null || Equipment.Instance.Washing.GetWashingQuantity(Equipment.Instance.Washing.Port) < 0)
				{
					new CheckContract(null).SendData(0);
					Preloader.Instance.Close();
					MessageBox.Show(SharedElements.MessageBoxTitle, "~Пристрій не відповідає", MessageBoxButtons.Ok, timeout: 10000);
					return;
				}
				else
				{
					Preloader.Instance.Close();
				}
			}

			if (PaymentProvider.Item.Types.Contains(TypeItemList.IsTalon))
			{
				Commons.GetTalon(id);
				return;
			}
			bool result = true;
			if (PaymentProvider.Item.Types.Contains(TypeItemList.IsCoffeeCooker))
			{
				if (Equipment.Instance.CoffeeCooker == null)
				{
					MessageBox.Show(SharedElements.MessageBoxTitle, "~Кав'ярний автомат не працює", MessageBoxButtons.Ok, timeout: 6000);
					return;
				}
				string threadName = System.Threading.Thread.CurrentThread.Name;
				// The coffee machine status query runs off the UI thread. Any exception is logged
				// and the result is true, so an exception during the check does not block the
				// sale.
				result = await Task.Run(() =>
				{
					try
					{
						((System.Threading.Thread.CurrentThread)).SetName(threadName + "/117");
						Preloader.Instance.Show("~Перевірка готовності...");
						EventType status = Equipment.Instance.CoffeeCooker.GetStatus();
						if (status != EventType.StatusOk)
						{
							if (status == EventType.CoffeeCookerBusy)
							{
								MessageBox.Show(SharedElements.MessageBoxTitle, "~Кав'ярний автомат тимчасово зайнятий,\nспробуйте через 10 секунд", MessageBoxButtons.Ok, timeout: 6000);
							}
							else
							{
								MessageBox.Show(SharedElements.MessageBoxTitle, "~Кав'ярний автомат не працює", MessageBoxButtons.Ok, timeout: 6000);
								// Any status other than busy clears the coffee machine, and later
								// picks fail at once at the null check above.
								Equipment.Instance.CoffeeCooker = null;
							}
							ClientMQ.Instance.Send(EventCreator.Monitoring, status);
							return false;
						}
					}
					catch (Exception e)
					{
						Logs.AppError.Warning(e.ToString());
					}
					finally
					{
						Preloader.Instance.Close();
					}
					return true;
				});
			}
		    if (result)
		    {
                // An open basket that allows only one pay method needs the item's pay type to
                // match it; Unknown and Qiwi skip this check.
                if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Unknown && PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Qiwi)
                {
                    bool isMatchedPayType = Commons.IsMatchedPayTypeWithBasket(id);
                    if (!isMatchedPayType) return;
                }
                // Items with a description for the current language go to the Description page
                // first. Without one, the item type decides the next page.
                if (PaymentProvider.Item.Description(ControlUtils.GlobalLang) == null || PaymentProvider.Item.Description(ControlUtils.GlobalLang).Length == 0)
			    {
			        if (PaymentProvider.Item.Types.Contains(TypeItemList.IsEmittenceMilk))
			        {
			            SharedElements.UpdateLabelProviderDescription();
			            new CheckContract(null).SendData(0);
			        }
			        else if (PaymentProvider.Item.Types.Contains(TypeItemList.IsMonobank))
			        {
			            EnterData.Instance.ShowMonobankOffer();
			            InterfaceSettings.SetCurentPage(InterfacePage.Monobank, null);
			        }
			        else if (PaymentProvider.Item.Types.Contains(TypeItemList.IsBorzhomi) || PaymentProvider.Item.Types.Contains(TypeItemList.IsAffirmation))
			            InterfaceSettings.SetCurentPage(InterfacePage.PayChoice, null);
			        else
			        {
			            EnterData.Instance.ShowMonobankOffer();
			            InterfaceSettings.SetCurentPage(InterfacePage.PayMoney, null);
			        }
			    }
			    else
			    {
			        InterfaceSettings.SetCurentPage(InterfacePage.Description, null);
			    }
		    }
		}

		internal override void Update(GameTime gameTime)
		{
			// A click on a paging button ends this frame's input, so a card under the arrow is not
			// also selected.
			if (_buttonPrev.ClickInControl()) return;
			if (_buttonNext.ClickInControl()) return;
			_keyboard.ClickInControl();
			_display.ClickInControl();
			_buttonBack.ClickInControl();
			
			// Swallows errors in case the list changes while cards are being iterated.
			try
			{
				for (int i = 0; i < _schorcuts.Count; i++)
					_schorcuts[i].ClickInControl();
			}
			catch
			{
				// ignored
			}
		}

		internal override void Draw(GameTime gameTime)
		{
			PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
			_title.Draw(GraphicInstance.SpriteBatch);
			try
			{
				for (int i = 0; i < _schorcuts.Count; i++)
				{
					// Only cards whose X lies between -192 and 1280 are drawn; the rest are fully
					// off screen.
					if (_schorcuts[i].Rect.X > -192 && _schorcuts[i].Rect.X < 1280)
						_schorcuts[i].Draw(GraphicInstance.SpriteBatch);
				}
			}
			catch
			{
				// ignored
			}
		    _buttonPrev.Draw(GraphicInstance.SpriteBatch);
		    _buttonNext.Draw(GraphicInstance.SpriteBatch);
			Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _keyboardPanelDest, Theme.Instance.BgColorBottomLayer);
			GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _keyboardPanelDest, _keyboardPanelTopSource, Theme.Instance.BgColorTopLayer);
			_buttonBack.Draw(GraphicInstance.SpriteBatch);
			_display.Draw(GraphicInstance.SpriteBatch);
			_keyboard.Draw(GraphicInstance.SpriteBatch);
			if (_syncAction != null)
			{
				_syncAction();
				_syncAction = null;
			}
		}

		private Label _title;
		private readonly Rectangle _keyboardPanelDest;
		private readonly Rectangle _keyboardPanelTopSource;

		private ButtonZoomable _buttonBack;
	    private ButtonZoomable _buttonNext;
		private ButtonZoomable _buttonPrev;

		private Display _display;
		private KeyboardBig _keyboard;

		private Thread _findThread;
		private List<Control> _schorcuts;

		private string[] _keywords;
		private Action _syncAction;
	}
}
