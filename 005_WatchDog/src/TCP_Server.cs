using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using Terminal.Service.Loging;

namespace WatchDog
{
	/// <summary>
	/// Принимает сообщения TcpClientForWatchdog на 127.0.0.1:1669 (пинг байтом 27, "pay",
	/// "config &lt;pid&gt;"). Каждое сообщение перезапускает TimerWaitEvent; если таймер
	/// истёк, программа не отвечает и поднимается AppDontReply.
	/// </summary>
	public class TCP_Server
	{
		public System.Timers.Timer TimerWaitEvent { get; }

		public event Action AppDontReply;

		readonly TcpListener _listener;

		public TCP_Server()
		{
			TimerWaitEvent = new System.Timers.Timer(1800000) { AutoReset = false };
			TimerWaitEvent.Elapsed += (s, e) => AppDontReply?.Invoke();
			_listener = new TcpListener(IPAddress.Loopback, 1669);
			_listener.Start();
			new Thread(Listen) { IsBackground = true, Name = "TCP_Server" }.Start();
		}

		void Listen()
		{
			while (true)
			{
				try
				{
					using (var client = _listener.AcceptTcpClient())
					{
						var buffer = new byte[256];
						int count = client.GetStream().Read(buffer, 0, buffer.Length);
						if (count <= 0)
							continue;
						// Клиент ждёт закрытия соединения, ответ не нужен
						if (TimerWaitEvent.Enabled)
						{
							TimerWaitEvent.Stop();
							TimerWaitEvent.Start();
						}
						if (buffer[0] != 27)
							Logs.Watchdog.Info("Сообщение от программы: {0}", Encoding.ASCII.GetString(buffer, 0, count));
					}
				}
				catch (Exception e)
				{
					Logs.Watchdog.Error("TCP_Server: {0}", e.Message);
				}
			}
		}
	}
}
