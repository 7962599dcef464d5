/*
 * Holds the settings for opening a serial port as public fields. The constructors fill in common
 * defaults, and ChangePort copies all the settings onto another port name.
 */
using Terminal.Service.Loging;
using System.IO.Ports;

namespace Terminal.Providers.Hardware
{
    public class SerialPortParameters
    {

	public string PortName;

	public int BaudRate;

	public Parity Parity;

	public int DataBits;

	public StopBits StopBits;

	public int ReadTimeout;

	public int WriteTimeout;

	public Handshake Shake;

    public bool RtrEnable;

    public bool DtrEnable;

    public SerialPortParameters()
	{
	}

	/// <summary>
	/// Defaults to 8 data bits, no parity, one stop bit, no handshake, 500 ms read and write
	/// timeouts, and RtrEnable and DtrEnable off.
	/// </summary>
	public SerialPortParameters(string portName, int baudRate)
	{
		this.PortName = portName;
		this.BaudRate = baudRate;
		this.Parity = Parity.None;
		this.DataBits = 8;
		this.StopBits = StopBits.One;
		this.ReadTimeout = 500;
		this.WriteTimeout = 500;
		this.Shake = Handshake.None;

        this.RtrEnable = false;
        this.DtrEnable = false;
	}

	/// <summary>
	/// Applies one value to both timeouts; for example, timeouts 2000 sets ReadTimeout and
	/// WriteTimeout to 2000.
	/// </summary>
	public SerialPortParameters(string portName, int baudRate, int timeouts)
	: this(portName, baudRate)
	{
		this.ReadTimeout = timeouts;
		this.WriteTimeout = timeouts;
	}

	/// <summary>
	/// Returns a new object with every field copied except PortName, which takes port; this
	/// instance is left unchanged.
	/// </summary>
	public SerialPortParameters ChangePort(string port)
	{
		SerialPortParameters s = new SerialPortParameters();
		s.PortName = port;
		s.BaudRate = this.BaudRate;
		s.Parity = this.Parity;
		s.DataBits = this.DataBits;
		s.StopBits = this.StopBits;
		s.ReadTimeout = this.ReadTimeout;
		s.WriteTimeout = this.WriteTimeout;
		s.Shake = this.Shake;
		s.RtrEnable = this.RtrEnable;
		s.DtrEnable = this.DtrEnable; 
		return s;
	}


    }




}
