/*
 * Shows search results as a fixed full-width strip of up to six large buttons, paged six at a time
 * by round previous and next buttons at its left and right edges. A caller passes the found
 * records to SetList, and both paging buttons go through OffsetList. OffsetList moves
 * _currentPosition and updates the paging buttons' Enabled states, then ChangePosition stores a
 * rebuild of the result buttons in _syncAction. That rebuild runs on the next Draw, which is also
 * where the panel first becomes visible. Clicking a result raises OnItemSelected with that
 * record's Key.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System;

using Terminal.Entities;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
	public class FoundDictionaryItemsPanel:Control
	{
		/// <summary>
		/// Rebuilt on every page change; holds one button per shown record, at most six, indexed by
		/// slot on the page.
		/// </summary>
		ButtonZoomable[] _resultButtons;
		ButtonZoomable _previousListButton;
		ButtonZoomable _nextListButton;
		/// <summary>
		/// Pending rebuild of _resultButtons, run once and then cleared by Draw(SpriteBatch); a
		/// newer page change replaces one not yet run, so only the latest page is built.
		/// </summary>
		Action _syncAction;
		DictionaryRecord[] _records;
		/// <summary>
		/// Index in _records of the first record on the page; OffsetList keeps it between 0 and
		/// Length-6 when there are six or more records.
		/// </summary>
		int _currentPosition;
		internal event Action<string> OnItemSelected;

		public FoundDictionaryItemsPanel()
		{
			this.Rect=new Rectangle(0,185,1280,250);
			_previousListButton=new ButtonZoomable(25,185,90,250,ButtonZoomableRadius.Circle)
			{
				Unit="Панель знайдених елементів",
				Name="Попередній список",

				UsualBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.SearchPanelControl),
				PressedBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.SearchPanelControl)
			};
			// Both paging buttons share OffsetList, which tells them apart by comparing the sender
			// with _previousListButton.
			_previousListButton.OnClickSync+=OffsetList;
		    _nextListButton=new ButtonZoomable(1165,185,90,250,ButtonZoomableRadius.Circle)
			{
				Unit="Панель знайдених елементів",
				Name="Наступний список",

				UsualBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.SearchPanelControl),
			    PressedBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.SearchPanelControl)
			};
			_nextListButton.OnClickSync+=OffsetList;

			var arrow=new Image(0,0,LoaderTextureFont.Atlas,LoaderTextureFont.GetRectangle("Arrow2"));
			// Both paging buttons are 90x250, so centering against the next button's size also
			// centers the flipped copy inside the previous button.
			arrow.SetPosition((_nextListButton.Rect.Width-arrow.Rect.Width)/2,(_nextListButton.Rect.Height-arrow.Rect.Height)/2);
			var reversedArrow=(Image)arrow.Clone();
			reversedArrow.SpriteEffects=SpriteEffects.FlipHorizontally;
			_previousListButton.Controls.Add(reversedArrow);
			_nextListButton.Controls.Add(arrow);
			// Stays hidden until the first rebuild scheduled by SetList runs in Draw.
			Visibled=false;
		}
			
		/// <summary>
		/// OffsetList reads _records.Length, so a null array throws here. Going through the
		/// previous branch keeps position 0 and enables next only when more than six records exist:
		/// with 10 records, 0+6&lt;10, so next is enabled.
		/// </summary>
		internal void SetList(DictionaryRecord[] records)
		{
			_currentPosition=0;
			_records=records;
			_previousListButton.Enabled=false;
			OffsetList(_previousListButton);
		}

		void OffsetList(Control control)
		{
			if(control==_previousListButton) {
				// Steps back a page, clamped to the first one: from position 4 the result is 0,
				// not -2.
				if(_currentPosition<6) _currentPosition=0; else _currentPosition-=6;
				if(_currentPosition==0)_previousListButton.Enabled=false;
				_nextListButton.Enabled=_currentPosition+6<_records.Length;
			}else
			{
				// Advances a page unless that would leave too few records for a full page, in
				// which case it jumps to the last full page. With 20 records: 0 becomes 6 (6>13 is
				// false), 6 becomes 12, then 12 becomes 14 (18>13), and 14 equals 20-6, which
				// disables next.
				if(_currentPosition+6>_records.Length-7) _currentPosition=_records.Length-6; else _currentPosition+=6;
				if(_currentPosition==_records.Length-6) _nextListButton.Enabled=false;
				_previousListButton.Enabled=true;
			}
			ChangePosition();
		}

		void ChangePosition()
		{
			// The button set is not built at this call but later, inside Draw(SpriteBatch).
			_syncAction=()=>
			{
				// Capped at six buttons; with fewer records the whole list fits one page, so the
				// cases below lay it out from index 0.
				_resultButtons=new ButtonZoomable[_records.Length>5?6:_records.Length];

				switch(_resultButtons.Length)
				{
				case 1:
					// Одна кнопка
					var oneRecord=_records[0];
					// The button text is a language key built from the record's dictionary key and
					// its own key. TryAddToLang registers the record's Values under that key so
					// SetText shows them, while Name keeps the raw Key for OnItemSelected.
					var oneKey="~~DictionaryRecord_"+oneRecord.ParentDictionaryKey+"_"+oneRecord.Key;
					Commons.TryAddToLang(oneKey,oneRecord.Values,false);
					_resultButtons[0]=new ButtonZoomable((GraphicInstance.Window.Width-505)/2,273,505,74,ButtonZoomableRadius.Large)
					{
						Unit="Панель знайдених елементів",
						Name=oneRecord.Key,

						UsualBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.FoundItemsButton),
						PressedBackColor=Theme.Instance.GetPressedButtonBg(ButtonPurpose.FoundItemsButton),

						UsualTextColor=Theme.Instance.GetUsualButtonText(ButtonPurpose.FoundItemsButton),
						PressedTextColor=Theme.Instance.GetPressedButtonText(ButtonPurpose.FoundItemsButton),

						Font=Fonts.OpenSansBold17,
						ReduceTextIfOver=true
					};
					_resultButtons[0].SetText(oneKey);
					_resultButtons[0].OnClickAsync+=OnSelectedItem;
					break;
				case 2:
					for(int i=_currentPosition; i<_resultButtons.Length; i++)
					{
						var record=_records[i];
						var key="~~DictionaryRecord_"+record.ParentDictionaryKey+"_"+record.Key;
						Commons.TryAddToLang(key,record.Values,false);
						// Two buttons side by side at y 273, at x 128 and 647 (505 wide plus a 14
						// gap).
						_resultButtons[i]=new ButtonZoomable(128+(519*(i/1)),273,505,74,ButtonZoomableRadius.Large)
						{
							Unit="Панель знайдених елементів",
							Name=record.Key,

							UsualBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.FoundItemsButton),
							PressedBackColor=Theme.Instance.GetPressedButtonBg(ButtonPurpose.FoundItemsButton),

							UsualTextColor=Theme.Instance.GetUsualButtonText(ButtonPurpose.FoundItemsButton),
							PressedTextColor=Theme.Instance.GetPressedButtonText(ButtonPurpose.FoundItemsButton),

							Font=Fonts.OpenSansBold17,
							ReduceTextIfOver=true
						};
						_resultButtons[i].SetText(key);
						_resultButtons[i].OnClickAsync+=OnSelectedItem;
					}
					break;
				case 3:
					for(int i=0; i<_resultButtons.Length; i++)
					{
						// Two buttons on the top row at y 229; the third is centered alone below
						// at y 317.
						var x= i<2?128+(519*(i%2)):(GraphicInstance.Window.Width-505)/2;
						var y= i<2?229:317;

						var record=_records[i];
						var key="~~DictionaryRecord_"+record.ParentDictionaryKey+"_"+record.Key;
						Commons.TryAddToLang(key,record.Values,false);
						_resultButtons[i]=new ButtonZoomable(x,y,505,74,ButtonZoomableRadius.Large)
						{
							Unit="Панель знайдених елементів",
							Name=record.Key,

							UsualBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.FoundItemsButton),
							PressedBackColor=Theme.Instance.GetPressedButtonBg(ButtonPurpose.FoundItemsButton),

							UsualTextColor=Theme.Instance.GetUsualButtonText(ButtonPurpose.FoundItemsButton),
							PressedTextColor=Theme.Instance.GetPressedButtonText(ButtonPurpose.FoundItemsButton),

							Font=Fonts.OpenSansBold17,
							ReduceTextIfOver=true
						};
						_resultButtons[i].SetText(key);
						_resultButtons[i].OnClickAsync+=OnSelectedItem;
					}
					break;
				case 4:
					for(int i=0; i<_resultButtons.Length; i++)
					{
						// A 2x2 grid with columns at x 128 and 647 and rows at y 229 and 317.
						var x=128+(519*(i%2));
						var y= i<2?229:317;

						var record=_records[i];
						var key="~~DictionaryRecord_"+record.ParentDictionaryKey+"_"+record.Key;
						Commons.TryAddToLang(key,record.Values,false);

						_resultButtons[i]=new ButtonZoomable(x,y,505,74,ButtonZoomableRadius.Large)
						{
							Unit="Панель знайдених елементів",
							Name=record.Key,

							UsualBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.FoundItemsButton),
							PressedBackColor=Theme.Instance.GetPressedButtonBg(ButtonPurpose.FoundItemsButton),

							UsualTextColor=Theme.Instance.GetUsualButtonText(ButtonPurpose.FoundItemsButton),
							PressedTextColor=Theme.Instance.GetPressedButtonText(ButtonPurpose.FoundItemsButton),

							Font=Fonts.OpenSansBold17,
							ReduceTextIfOver=true
						};
						_resultButtons[i].SetText(key);
						_resultButtons[i].OnClickAsync+=OnSelectedItem;
					}
					break;
				case 5:
					for(int i=0; i<_resultButtons.Length; i++)
					{
						// Rows at y 185, 273 and 361 (a step of 88 = 74 height + 14 gap); the
						// fifth button is centered alone in the last row.
						var x=i==4?(GraphicInstance.Window.Width-505)/2:128+(519*(i%2));
						var y=185+(88*(i/2));

						var record=_records[i];
						var key="~~DictionaryRecord_"+record.ParentDictionaryKey+"_"+record.Key;
						Commons.TryAddToLang(key,record.Values,false);

						_resultButtons[i]=new ButtonZoomable(x,y,505,74,ButtonZoomableRadius.Large)
						{
							Unit="Панель знайдених елементів",
							Name=record.Key,

							UsualBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.FoundItemsButton),
							PressedBackColor=Theme.Instance.GetPressedButtonBg(ButtonPurpose.FoundItemsButton),

							UsualTextColor=Theme.Instance.GetUsualButtonText(ButtonPurpose.FoundItemsButton),
							PressedTextColor=Theme.Instance.GetPressedButtonText(ButtonPurpose.FoundItemsButton),

							Font=Fonts.OpenSansBold17,
							ReduceTextIfOver=true
						};
						_resultButtons[i].SetText(key);
						_resultButtons[i].OnClickAsync+=OnSelectedItem;
					}
					break;
				default:
					// Shows records _currentPosition through _currentPosition+5; the clamping in
					// OffsetList keeps these indices inside _records.
					for(int i=_currentPosition; i-_currentPosition<_resultButtons.Length; i++)
					{
						var position=i-_currentPosition;
						var record=_records[i];
						var key="~~DictionaryRecord_"+record.ParentDictionaryKey+"_"+record.Key;
						Commons.TryAddToLang(key,record.Values,false);

						// Slots 0 to 5 fill two columns and three rows: slot 3 gives x 128+519 =
						// 647 and y 185+88 = 273.
						_resultButtons[position]=new ButtonZoomable(128+(519*(position%2)),185+(88*(position/2)),505,74,ButtonZoomableRadius.Large)
						{
							Unit="Панель знайдених елементів",
							Name=record.Key,

							UsualBackColor=Theme.Instance.GetUsualButtonBg(ButtonPurpose.FoundItemsButton),
							PressedBackColor=Theme.Instance.GetPressedButtonBg(ButtonPurpose.FoundItemsButton),

							UsualTextColor=Theme.Instance.GetUsualButtonText(ButtonPurpose.FoundItemsButton),
							PressedTextColor=Theme.Instance.GetPressedButtonText(ButtonPurpose.FoundItemsButton),

							Font=Fonts.OpenSansBold17,
							ReduceTextIfOver=true
						};
						_resultButtons[position].SetText(key);
						_resultButtons[position].OnClickAsync+=OnSelectedItem;
					}
					break;
				}
				// The panel turns visible only once a set of buttons exists.
				Visibled=true;
			};
		}
			
		void OnSelectedItem(Control control)
		{
			// The button's Name holds the record Key, so subscribers receive the raw key rather
			// than the displayed text.
			OnItemSelected?.Invoke(control.Name);
		}

		/// <summary>
		/// Forwards the click to every child button. It always returns false, whatever was hit.
		/// </summary>
		// Диалог стоит на своём месте экрана: двигать его нечего.
		public override void SetPosition(int x, int y) { }

		public override void Offset(int x, int y) { }

		/// <summary>
		/// A hidden panel skips all hit tests. Each result and paging button tests the click
		/// itself, and the loop has no early exit when one is hit.
		/// </summary>
		public override bool ClickInControl()
		{
			if(!Visibled) return false;

			if(_resultButtons!=null) {
				for(byte i=0; i<_resultButtons.Length; i++)
				{
					_resultButtons[i].ClickInControl();
				}
			}

			_previousListButton.ClickInControl();
			_nextListButton.ClickInControl();

			return false;
		}

		public override void Draw()
		{
			Draw(GraphicInstance.SpriteBatch);
		}

		public override void Draw(SpriteBatch spriteBatch)
		{
			// Runs the pending rebuild exactly once, before the visibility check, because that
			// rebuild is what sets Visibled.
			if(_syncAction!=null) {
				_syncAction();
				_syncAction=null;
			}
			if(!Visibled) return;

			if(_resultButtons!=null) {
				for(byte i=0; i<_resultButtons.Length; i++)
				{
					_resultButtons[i].Draw(spriteBatch);
				}
			}
			// Paging buttons are drawn after the results, so they end up on top wherever they
			// overlap.
			_previousListButton.Draw(spriteBatch);
			_nextListButton.Draw(spriteBatch);
		}
	}
}
