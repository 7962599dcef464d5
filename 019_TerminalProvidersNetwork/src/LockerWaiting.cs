/*
 * Blocks the calling thread, checking once a second, until no basket is open and the interface is
 * on the start, main or one of the two restart pages.
 */
using System.Threading;
using Terminal.Entities;

namespace Terminal.Providers.Network
{
    public  static class LockerWaiting
    {
        public  static bool BasketIsOpen { get; set; } = false;
        public static void Wait()
        {
                // && binds tighter than ||, so an open basket alone keeps the loop waiting
                // whatever the page is.
                while (BasketIsOpen || InterfaceSettings.CurentPage != InterfacePage.Start
                                  && InterfaceSettings.CurentPage != InterfacePage.Main
                                  && InterfaceSettings.CurentPage != InterfacePage.Restart_Pay
                                  && InterfaceSettings.CurentPage != InterfacePage.Restart_MCash)
                    Thread.Sleep(1000);
        }
    }
}
