/*
 * Declares port kinds, the callback signature used while searching for devices, and the kinds of
 * action such a callback reports along with its data.
 */
using System.IO.Ports;

namespace Terminal.Providers.Hardware
{
    /// <summary>
    /// Serial, RS232 and Rs232 equal Com (0), and USB equals Usb (1), so PARALLEL continues at 2,
    /// Hardware at 3 and Ethernet at 4.
    /// </summary>
    public enum PortType { Com, Usb, Serial = Com, RS232 = Com, Rs232 = Com, USB = Usb, PARALLEL, Hardware, Ethernet }

    public delegate void DeliveFindAction(TypeAction action, object data);

    public enum TypeAction
    {
        /// <summary>
        /// The seven base values run from 0 to 6, and every later name is an alias sharing one of
        /// them. Comparisons treat aliases and base names alike, while ToString on such a value may
        /// return any of its names.
        /// </summary>
        FillPorts, FillProtocols, FillSpeeds, ChangePort, ChangeProtocol, ChangeSpeed, Info,
        // Имена, под которыми те же действия шлют валидатор (список/индекс), принтер и читает конфигуратор.
        port = FillPorts, GetPorts = FillPorts,
        protocol = FillProtocols, GetProtocols = FillProtocols, DriverIteration = FillProtocols,
        speed = FillSpeeds, SpeedChange = FillSpeeds,
        pPort = ChangePort, Iteration = ChangePort, PortIteration = ChangePort,
        pProtocol = ChangeProtocol, IterationProtocol = ChangeProtocol, DriverChange = ChangeProtocol,
        pSpeed = ChangeSpeed, SpeedIteration = ChangeSpeed,
        Text = Info, GetValidator = Info, ProgressNext = Info
    }

}
