using System.IO.Ports;

namespace Terminal.Providers.Hardware
{
    /// <summary>
    /// USB and COM port kinds used by the port selection code.
    /// </summary>
    public enum PortType { Com, Usb }

    /// <summary>
    /// Callback used while searching for devices. The data it carries depends on the action.
    /// </summary>
    public delegate void DeliveFindAction(TypeAction action, object data);

    public enum TypeAction { FillPorts, FillProtocols, FillSpeeds, ChangePort, ChangeProtocol, ChangeSpeed, Info }

}
