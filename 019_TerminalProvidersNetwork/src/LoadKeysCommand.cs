/*
 * Loads keys through the billing protocol, retrying up to three times on ObjectNotFoundException;
 * success sets Success and requests a restart, while three failures leave the state Running.
 */
using System;
using System.Collections.Generic;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;


namespace Terminal.Providers.Network
{
	/// <summary>
	/// Команда для загрузки ключей с ТС
	/// </summary>
	[Serializable]
	public class LoadKeysCommand : ICommand
	{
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
		public byte CommandType { get { return (byte)Providers.Network.CommandType.LoadKeys; } }

		#endregion

		/// <summary>
		/// Метод исполнения команды
		/// </summary>
		public void Execute()
		{
			BillingProtocol clientProt = new BillingProtocol();
			byte i;
			// Any other exception escapes Execute and leaves State unchanged.
			for (i = 0; i < 3; i++)
			{
				try
				{
                    clientProt.LoadKeys();
                }
				catch (ObjectNotFoundException)
				{
					continue;
				}
				break;
			}
			if (i == 3)
				State = CommandState.Running;
			else
            {
                State = CommandState.Success;
                NeedRestart = true;
            }
        }
	}
}
