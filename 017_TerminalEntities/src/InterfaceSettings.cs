/*
 * Keeps screen state in static properties shared across the process: CurentPage, starting at
 * AppLoading, and InitializingPage, the page a switch was last requested to. SetCurentPage records
 * the request, logs it and raises OnChangeScreen, but leaves CurentPage to be set from outside.
 */
using Terminal.Service.Loging;
using System;
using System.Threading;

namespace Terminal.Entities
{
	public class InterfaceSettings
	{
		public static InterfacePage CurentPage { get; set; }
		/// <summary>
		/// Переход на эту страницу происходит в данный момент
		/// </summary>
		public static InterfacePage InitializingPage { get; private set; }

		static InterfaceSettings()
		{
			CurentPage = InterfacePage.AppLoading;
		}

		public static event Action<InterfacePage, object> OnChangeScreen;

		/// <summary>
		/// Synchronized on a static method locks the type, so calls run one at a time, including
		/// the wait of up to about one second inside IsCurrentPageTheSame.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public static void SetCurentPage(InterfacePage page = InterfacePage.MainMenuScreen, object obj = null)
		{
			// A repeated PrintCheque request is dropped while that page is current or still
			// loading.
			if (page == InterfacePage.PrintCheque && IsCurrentPageTheSame(page))
				return;

			/*Для случаев, когда из PrintCheque уходим на Offline, чтобы сломать цикл в интерфейсе отправку письма, чтобы не зависло*/
			if (page == InterfacePage.Offline && CurentPage == InterfacePage.Offline)
				return;

			InitializingPage = page;
			Logs.Main.Info("Переход на страницу {0}", page);
			OnChangeScreen?.Invoke(page, obj);
			Logs.Debug.Debug("Переход на страницу " + page + "\n" + LogsUtils.CleanStackTrace(Environment.StackTrace));
		}

		public static bool IsCurrentPageTheSame(InterfacePage page)
		{
			if (CurentPage == page)
				return true;
			else
			{
				if (InitializingPage == page)
				{
					// Polls 10 times at 100 ms, about one second, for the pending switch to
					// finish.
					for (byte x = 0; x < 10; x++)
					{
						if (CurentPage == page)
							return true;

						Thread.Sleep(100);
					}
					Logs.AppError.Warning("Занадто довгий перехід на сторінку " + page);
					// After the timeout the pending page is reset to the current one, so later
					// checks stop waiting for it.
					InitializingPage = CurentPage; /*пробуем сами исправить ситуацию*/
					return false;
				}
				else
					return false;
			}
		}

		/// <summary>
		/// Unlike IsCurrentPageTheSame, this returns at once without waiting.
		/// </summary>
		public static bool IsEqualsNextPage(InterfacePage page)
		{
			return InitializingPage == page || CurentPage == page;
		}
	}
}
