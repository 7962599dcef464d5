/*
 * Idle timer singleton that decides when the screen saver starts. The timer exists only when the
 * screen saver is enabled in config and the point version starts with "7.1."; otherwise _timer
 * stays null. It is one-shot: a screen change to Menu starts it, and any other page stops it. When
 * it fires, it switches to the ScreenSaver page if the menu is still showing and a file in SsDir
 * matches a slide name from storage. WaitRest reuses the same timer with the rest interval, so the
 * same check runs after a rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Payment.UI
{
    internal class ScreenSaverAPI
    {
        internal static ScreenSaverAPI Instance { get; }

        /// <summary>
        /// One-shot (AutoReset is false), so something must start it again after each elapse.
        /// </summary>
        private readonly Timer _timer;

        static ScreenSaverAPI()
        {
            Instance = new ScreenSaverAPI();
        }

        private ScreenSaverAPI()
        {
            if (ApplicationConfig.Instance.OtherSettings.UseScreenSaver && ApplicationConfig.Instance.Point.Version.StartsWith("7.1.", StringComparison.Ordinal))
            {
                // Minutes to milliseconds: 5 becomes 300000.
                _timer = new Timer(ApplicationConfig.Instance.OtherSettings.SsTimeWithoutActivity * 60000);
                _timer.Elapsed += ScreenSaverTimer_Elapsed;
                _timer.AutoReset = false;
                InterfaceSettings.OnChangeScreen += InterfaceSettings_OnChangeScreen;
            }
        }

        /// <summary>
        /// Runs only while on Menu, so the screen saver can trigger only after idle time spent
        /// there.
        /// </summary>
        private void InterfaceSettings_OnChangeScreen(InterfacePage page, object parameters)
        {
            if (page == InterfacePage.Menu)
                _timer.Start();
            else
                _timer.Stop();
        }

        /// <summary>
        /// Перезапуск скринсейвера
        /// </summary>
        internal void RestartScreenSaver()
        {
            // Sets the idle interval again, because WaitRest may have left the rest interval in
            // place.
            if (_timer != null && (InterfaceSettings.CurentPage == InterfacePage.Menu || InterfaceSettings.CurentPage == InterfacePage.IdleTimeout))
            {
                _timer.Interval = ApplicationConfig.Instance.OtherSettings.SsTimeWithoutActivity * 60000;
                _timer.Start();
            }
        }

        internal void WaitRest()
        {
            // Rest minutes to milliseconds; ScreenSaver calls this after a full round of slides.
            _timer.Interval = ApplicationConfig.Instance.OtherSettings.SsTimeRest * 60000;
            _timer.Start();
        }

        private void ScreenSaverTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                bool imgExists = false;
                List<String> slides = TotalStorage.Instance.ShowAdvertisingData.GetSlides();
                if (slides.Count == 0)
                {
                    Logs.Main.Debug("В базе данных слайдов пусто");
                    return;
                }
                // Names from SsDir, as returned by CutPathToFile, are compared with the stored
                // slide names; the search stops at the first match.
                foreach (string fileFS in Helper.CutPathToFile(Directory.GetFiles(ApplicationConfig.Instance.SsDir)))
                {
                    for (int i = 0; i < slides.Count; i++)
                    {
                        if (fileFS == slides[i])
                        {
                            imgExists = true;
                            break;
                        }
                    }
                    // если имеется хотябы один совпадающий, прерываем цикл, т.к. нам не нужен список существующих
                    if (imgExists)
                        break;
                }
                // Switches only when the current page is Menu (the other page checks then hold
                // too) and a matching slide file exists.
                if (InterfaceSettings.CurentPage == InterfacePage.Menu &&
                    InterfaceSettings.CurentPage != InterfacePage.MainPage &&
                    InterfaceSettings.CurentPage != InterfacePage.Payment &&
                    InterfaceSettings.CurentPage != InterfacePage.IdleTimeout &&
                    imgExists)
                {
                    InterfaceSettings.SetCurentPage(InterfacePage.ScreenSaver);
                }
                else
                    Logs.Main.Debug("В файловой системе отсутствуют картинки или програма находится на неподходящей странице");
            }
            catch (Exception exc)
            {
                // Errors are logged at Debug level. The handler does not restart the timer; the
                // next page change or RestartScreenSaver does.
                Logs.AppError.Debug(exc.ToString());
            }
        }
    }
}
