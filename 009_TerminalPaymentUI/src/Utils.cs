/*
 * Renders a full-window notice screen into an off-screen texture and saves it as RescuerBg.jpg in
 * the current directory. The screen holds a themed background, a logo, a red warning icon, an
 * apology text and support contacts. Elements stack top to bottom, each centered horizontally by
 * measuring its text. A running offsetY places the contact blocks, whose number depends on
 * configuration.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System.IO;
using System.Text;
using System.Linq;
using System;

using Terminal.Service.Settings;
using Terminal.Providers.Storage;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
	public static class Utils
	{
		internal static void BuildRescuerBg()
		{
			Vector2 size=Vector2.Zero;
			var warningArea=LoaderTextureFont.GetRectangle("IconWarning");
			string imageName;
			Vector2 imagePosition;
			// The logo depends on the theme and on whether the work scheme's bank equals a fixed
			// name. If no work scheme is stored, ObjectNotFoundException falls back to "Logo".
			try
			{
				switch(Theme.Instance.Name)
				{
				case ThemeName.Modern:
					if(TotalStorage.Instance.SettingsData.Load<Entities.WorkScheme>().Bank=="Galdelin")
						imageName="Oferta";
					else imageName="Bank24Black";
					break;
				default:
					if(TotalStorage.Instance.SettingsData.Load<Entities.WorkScheme>().Bank=="Galdelin")
						imageName="Logo";
					else imageName="Bank24White";
					break;
				}
				// Only the "Logo" image is placed at y 20; every other choice sits at y 18.
				imagePosition=new Vector2(32,imageName=="Logo"?20:18);
			}catch(ObjectNotFoundException)
			{
				imageName="Logo";
				imagePosition=new Vector2(32,20);
			}

			var bg=new TextureCreator(GraphicInstance.Window.Width,GraphicInstance.Window.Height,Theme.Instance.BgColorBottomLayer);
			var sb=bg.GetSpriteBatch();
			// The atlas background layer is stretched over the whole window and tinted with the
			// top-layer colour, above the bottom-layer fill.
			bg.Draw(LoaderTextureFont.Atlas,new Rectangle(0,0,GraphicInstance.Window.Width,GraphicInstance.Window.Height),
			    LoaderTextureFont.BackgroundLayer,Theme.Instance.BgColorTopLayer);
			bg.Draw(LoaderTextureFont.Atlas,imagePosition,LoaderTextureFont.GetRectangle(imageName),SpriteEffects.None);
			bg.Draw(LoaderTextureFont.Atlas,new Vector2((GraphicInstance.Window.Width-warningArea.Width)/2,150),warningArea,new Color(255,56,56));

			var text="Шановні клієнти! Ми скоро відновимо роботу\nтерміналу, перепрошуємо за незручності!";
			var font=Fonts.OpenSansBold24;
			// TextCentering returns the text arranged for centering and its measured size; the
			// size gives x = (width - size.X) / 2.
			text=ControlHelper.TextCentering(text,font,out size);
			bg.DrawString(text,
				font,Theme.Instance.GetLabelColor(LabelPurpose.OfferingItemName),
				new Vector2((GraphicInstance.Window.Width-size.X)/2,290));

			text="Номери технічної підтримки:";
			var font1=Fonts.OpenSansBold18;
			var font2=Fonts.OpenSans20;
			text=ControlHelper.TextCentering(text,font1,out size);
			bg.DrawString(text,font1,
				Theme.Instance.GetLabelColor(LabelPurpose.WarningTitle),
				new Vector2((GraphicInstance.Window.Width-size.X)/2,430));

			var phones=new StringBuilder(100);
			if(!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.ConstantCallcenter))
				phones.Append(ApplicationConfig.Instance.Point.ConstantCallcenter);
			if(!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.ProcessingCallcenter))
			{
				// Processing numbers are comma-separated; any equal to the Viber number is left
				// out here because it is shown under its own heading below.
				var reservedPhones=ApplicationConfig.Instance.Point.ProcessingCallcenter.Split(',')
					.Where(x=>x!=ApplicationConfig.Instance.Point.Viber).ToArray();
				for(int i=0; i<reservedPhones.Length; i++)
				{
					phones.Append('\n').Append(reservedPhones[i]);
				}
			}

			// Running y for the contact blocks: each block adds its height plus 30, and each
			// heading adds its height plus 15. A 60-pixel phone block moves the next heading from
			// 482 to 572; with no phones, the Viber or email heading starts at 482.
			var offsetY=482;
			if(phones.Length>0)
			{
				text=ControlHelper.TextCentering(phones.ToString(),font2,out size);
				bg.DrawString(text,font2,
					Theme.Instance.GetLabelColor(LabelPurpose.OfferingItemName),
					new Vector2((GraphicInstance.Window.Width-size.X)/2,offsetY));
				offsetY+=(int)size.Y+30;
			}

			phones.Clear();
			if(!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.Viber))
			{
				text="Viber:";
				// Only the measured size is used here; the one-line text is drawn as given.
				ControlHelper.TextCentering(text,font1,out size);
				bg.DrawString(text,font1,
					Theme.Instance.GetLabelColor(LabelPurpose.WarningTitle),
					new Vector2((GraphicInstance.Window.Width-size.X)/2,offsetY));
				offsetY+=(int)size.Y+15;

				ControlHelper.TextCentering(ApplicationConfig.Instance.Point.Viber,font2,out size);
				bg.DrawString(ApplicationConfig.Instance.Point.Viber,font2,
					Theme.Instance.GetLabelColor(LabelPurpose.OfferingItemName),
					new Vector2((GraphicInstance.Window.Width-size.X)/2,offsetY));
				offsetY+=(int)size.Y+30;
			}

			text="Електронна пошта:";
			ControlHelper.TextCentering(text,font1,out size);
			bg.DrawString(text,font1,
				Theme.Instance.GetLabelColor(LabelPurpose.WarningTitle),
				new Vector2((GraphicInstance.Window.Width-size.X)/2,offsetY));
			offsetY+=(int)size.Y+15;

			text="support@service-desk.example";
			ControlHelper.TextCentering(text,font2,out size);
			bg.DrawString(text,font2,
				Theme.Instance.GetLabelColor(LabelPurpose.OfferingItemName),
				new Vector2((GraphicInstance.Window.Width-size.X)/2,offsetY));

			// FileMode.Create overwrites any earlier file; both the texture and the stream are
			// disposed after the JPEG is saved at window size.
			using(var textureBg=bg.GetCanvas())
			{
				using(var fs=new FileStream("RescuerBg.jpg",FileMode.Create))
				{
					textureBg.SaveAsJpeg(fs,GraphicInstance.Window.Width,GraphicInstance.Window.Height);
				}
			}
		}
	}
}
