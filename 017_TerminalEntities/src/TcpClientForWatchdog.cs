using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Service.Loging;

namespace Terminal.Entities
{
	 /// <summary>
	 /// Клиент для работы с вачдогом. Отдельный поток.
	 /// </summary>
	 public static class TcpClientForWatchdog
	 {
		  /// <param name="data"> Значение равное null - только ping </param>
		  public static void Send( string data = null )
		  {
				var client = new TcpClient();
				// Captured before Task.Run, since inside the task the current thread is a pool
				// thread.
				var _threadName = Thread.CurrentThread.Name;

				Task.Run( () =>
				{
					 try
					 {
						  Thread.CurrentThread.SetName( _threadName + "/t_45" );

						  client.ReceiveTimeout = 50000;
						  client.SendTimeout = 50000;

						  client.Connect( IPAddress.Parse( "127.0.0.1" ), 1669 );
						  var stream = client.GetStream();

						  stream.WriteTimeout = 2000;
						  stream.ReadTimeout = 30000;

						  var d = data == null ? new byte[] { 27 } : Encoding.ASCII.GetBytes( data );

						  //Write data
						  stream.Write( d, 0, d.Length );

						  //Read Response
						  var b = new byte[256];
						  int num_of_bytes;
						  do
						  {
								// Read returns 0 only when the peer closes; a silent peer hits the
								// 30 s read timeout and goes to the catch.
								num_of_bytes = stream.Read( b, 0, 256 );
						  }
						  while ( num_of_bytes > 0 );
					 }
					 catch ( Exception )
					 {
						  if(Environment.UserName == "root")
								Logs.Main.Warning( "Не удалось послать пакет вачдогу" );
					 }
					 finally
					 {
						  client.Close();
					 }
				} );
		  }
	 }
}
