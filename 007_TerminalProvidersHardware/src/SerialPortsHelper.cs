/*
 * Lists serial and printer device paths under /dev and resolves /dev/serial/by-id links to the
 * device nodes they point to.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.IO;
using Mono.Unix;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware
{
public static class SerialPortsHelper
{
	/// <summary>
	/// Merges SerialPort.GetPortNames with /dev/lp* and, when /dev/usb exists, /dev/usb/lp*; Union
	/// drops duplicate paths.
	/// </summary>
	public static string[] GetAllPorts()
	{
		var ports = SerialPort.GetPortNames().Union(Directory.GetFiles("/dev", "lp*", SearchOption.TopDirectoryOnly)).ToArray();
		if (Directory.Exists("/dev/usb/"))
		{
			ports = ports.Union(Directory.GetFiles("/dev/usb", "lp*", SearchOption.TopDirectoryOnly)).ToArray();
		}
		return ports;
	}

	/// <summary>
	/// deviceName is used as a search pattern, so wildcards such as * can match several entries.
	/// Each match is a symbolic link, resolved through Mono.Unix to its target's full name. Returns
	/// null when the by-id directory is missing or nothing matches, and in the latter case logs
	/// which entries do exist.
	/// </summary>
	public static string[] GetPortsOfConnectedDevice(string deviceName)
	{
		if (Directory.Exists("/dev/serial/by-id"))
		{
			var files = Directory.GetFiles("/dev/serial/by-id", deviceName);
			if (files != null && files.Any())
			{
				var ports = new string[files.Length];
				for (byte i = 0; i < files.Length; i++)
				{
					UnixSymbolicLinkInfo info = new UnixSymbolicLinkInfo(files[i]);
					ports[i] = info.GetContents().FullName;
				}
				return ports;
			}
			else
			{
				files = Directory.GetFiles("/dev/serial/by-id");
				if (files != null && files.Any())
					Logs.Main.Info("Найдены USB устройства: " + Environment.NewLine + string.Join(Environment.NewLine, files));
				else
					Logs.Main.Info("Не найдены никакие USB устройства");
			}
		}
		return null;
	}

}

}
