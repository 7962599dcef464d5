/*
 * Screen that launches an external game for the current operation and returns to ActionPage when
 * the game ends. Initialize reads the cheque numbers and ratings from a parameter dictionary,
 * shows a preloader and starts the game on a background thread, with a second thread hosting the
 * WCF endpoint. When the game reports it has loaded, the preloader closes and the next Draw
 * shrinks the back buffer to 1x1. Remove restores 1280x1024 and the touch reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using XNA.Controls;
using GameTime = Microsoft.Xna.Framework.GameTime;
using Terminal.Entities;
using Terminal.Mediator;
using Terminal.Providers.Network;
using Terminal.Service.Loging;

namespace Terminal.Payment.UI
{
    internal class GamePage : Screen
    {
        internal static GamePage Instance { get; }

        /// <summary>
        /// The single instance is built here. If the constructor throws, a bug report is sent and
        /// Instance stays null.
        /// </summary>
        static GamePage()
        {
            try
            {
                Instance = new GamePage();
            }
            catch (Exception e)
            {
                NetworkCommons.SendBug(e, true, @"не створилась сторінка GamePage");
            }
        }

        private uint[] _cheques;
        private string _touch;

        private Action _action;

        private GamePage()
            : base(InterfacePage.StartGame)
        {
            GameController.Instance.OnGameLoaded += Instance_OnGameLoaded;
        }

        private void Instance_OnGameLoaded()
        {
            Preloader.Instance.Close(true);
            // The resize is queued rather than applied at once; Draw runs it on its next pass.
            _action = () =>
            {
                Commons.GraphicsDeviceManager.PreferredBackBufferHeight = 1;
                Commons.GraphicsDeviceManager.PreferredBackBufferWidth = 1;
                Commons.GraphicsDeviceManager.ApplyChanges();
            };
        }

        internal override bool Initialize(object parameter)
        {
            if (parameter == null)
                return false;

            // Drops any resize still queued from a previous run.
            _action = null;

            Dictionary<string, object> param = parameter as Dictionary<string, object>;

            // Both "cheques" and "rating" are required. If either is missing, the problem is
            // logged and Initialize returns false without starting anything.
            if (!param.ContainsKey("cheques"))
            {
                Logs.Game.Warning("PaymentSoft: Не получено номеров операций для запуска игры");
                return false;
            }

            if (!param.ContainsKey("rating"))
            {
                Logs.Game.Warning("PaymentSoft: Не получено рейтинга с сервера для запуска игры");
                return false;
            }

            // With a non-standard touch sensor, evtest is stopped here and its result is passed to
            // the game as a "touch=" argument. Remove starts evtest again.
            if (InputManager.Instance.IsNotStandardTouch)
                _touch = "touch=" + InputManager.Instance.StopEvtest();

            _cheques = param["cheques"] as uint[];
            var ratings = (param["rating"] as GameData).Rating;
            // SingleOrDefault requires each unit to appear at most once. pointRating and
            // networkRating are null when their unit is absent.
            var pointRating = ratings.SingleOrDefault(x => x.Unit == "Point");
            var networkRating = ratings.SingleOrDefault(x => x.Unit == "Sistema");

            new Thread(() =>
            {
                try
                {
                    new Thread(() =>
                    {
                        try
                        {
                            GameController.Instance.StartWcfHost();
                            System.Diagnostics.Process.Start("killall", "urxvt");
                        }
                        catch (Exception e)
                        {
                            Logs.Game.Error(e.ToString());
                        }
                    })
                    {
                        IsBackground = true,
                        Name = Thread.CurrentThread.Name + "/t_118"
                    }.Start();

                    // This runs on the outer thread. When StartGame returns or throws, the finally
                    // block switches the interface to ActionPage.
                    GameController.Instance.StartGame(_touch, _cheques, pointRating.MaxScore, pointRating.GameTime, networkRating.MaxScore, networkRating.GameTime);
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
                finally
                {
                    InterfaceSettings.SetCurentPage(InterfacePage.ActionPage, null);
                }

            })
            {
                IsBackground = true,
                Name = Thread.CurrentThread.Name + "/t_119"
            }.Start();

            Commons.CurentTime = 200;
            Preloader.Instance.Show("~Завантаження гри...");
            return true;
        }

        internal override void Remove(InterfacePage nextPage)
        {
            Preloader.Instance.Close(false);

            // Restores the normal 1280x1024 back buffer that was shrunk after the game loaded.
            Commons.GraphicsDeviceManager.PreferredBackBufferHeight = 1024;
            Commons.GraphicsDeviceManager.PreferredBackBufferWidth = 1280;
            Commons.GraphicsDeviceManager.ApplyChanges();

            if (InputManager.Instance.IsNotStandardTouch)
            {
                InputManager.Instance.StartEvtest();
                Logs.Game.Info("PaymentSoft: Возобновили работу с нестандартным сенсором в платежной программе");
            }
        }

        internal override void Draw(GameTime gameTime)
        {
            if (_action != null)
            {
                _action();
                _action = null;
            }
        }

        internal override void Update(GameTime gameTime)
        {
        }
    }
}
