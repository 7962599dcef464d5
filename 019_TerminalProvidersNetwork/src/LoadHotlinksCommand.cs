/*
 * Downloads hotlinks from the billing server with up to three tries and replaces all stored
 * hotlinks. When one of them is an animation, it also downloads and replaces the stored template
 * groups; otherwise the stored templates are cleared. Both downloads share a single retry counter,
 * so templates get only the tries the hotlink download left over. A failed or empty download
 * leaves the state Running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Providers.Network
{
	/// <summary>
	/// Команда для загрузки Горячих клавиш
	/// </summary>
	[Serializable]
	public class LoadHotlinksCommand : ICommand
	{
		public static Action OnAnmationForPushAuthUpdated;

		#region Свойства реализации интерфейса ICommand

		public uint CommandId { get; set; }
		public CommandState State { get; set; }
		public TimeSpan Timeout { get { return TimeSpan.FromSeconds(0); } }
		public string RuntimeMessage { get; set; }
		public Dictionary<string, string> Params { get; set; }
		public int Tryes { get; set; }
		public bool NeedLockScreen { get; }
		public bool NeedRestart { get; set; }
		public bool NeedReboot { get; set; }
		public byte CommandType { get { return (byte)Providers.Network.CommandType.LoadHotlinks; } }

		#endregion

		/// <summary>
		/// Метод исполнения команды
		/// </summary>
		public void Execute()
		{
			BillingProtocol clientProt = new BillingProtocol();
			IEnumerable<Hotlink> hotlinks = null;

			byte i;
			// Only ObjectNotFoundException is retried. Any other exception propagates out of
			// Execute.
			for (i = 0; i < 3; i++)
			{
				try
				{
					hotlinks = clientProt.LoadHotlinks();
				}
				catch (ObjectNotFoundException)
				{
					continue;
				}
				break;
			}
			var existAnimForPushLogin = false;
			if (i == 3)
			{
				State = CommandState.Running;
				return;
			}
			else if (hotlinks.Any())
			{
				// The stored hotlinks are replaced wholesale, and only when the download has at
				// least one entry.
				TotalStorage.Instance.HotlinkData.RemoveAll();
				foreach (var hotlink in hotlinks)
				{
					TotalStorage.Instance.HotlinkData.Store(hotlink);
					if (hotlink.Type == HotlinkType.Animation)
						existAnimForPushLogin = true;
				}
				State = CommandState.Success;
				NeedRestart = true;
			}
			else
			{
				State = CommandState.Running;
				return;   // Нет смысла грузить шаблоны после окончания команды
			}

			if (existAnimForPushLogin)
			{
				IEnumerable<TemplateGroup> templates = null;
				// i is not reset. If the hotlinks loaded on the first try (i = 0), templates get
				// three tries; if they loaded on the third (i = 2), templates get only one.
				for (; i < 3; i++)
				{
					try
					{
						templates = clientProt.LoadTemplates();
					}
					catch (ObjectNotFoundException)
					{
						continue;
					}
					break;
				}
				if (i == 3)
					State = CommandState.Running;
				else if (templates.Count() > 0)
				{
					TotalStorage.Instance.TemplateData.RemoveAll();
					foreach (var template in templates)
					{
						TotalStorage.Instance.TemplateData.Store(template);
					}
					State = CommandState.Success;
					NeedRestart = true;
				}
				else
					State = CommandState.Running;
			}
			else
			{
				// Without an animation hotlink, the stored templates are removed.
				TotalStorage.Instance.TemplateData.RemoveAll();
			}
		}
	}
}
