/*
 * Wraps one TCP socket to a literal IP address and turns the event-based async connect, send and
 * receive calls into blocking calls by waiting on AutoResetEvents. Connect blocks until OnConnect
 * has signalled. SendReceive encodes the message with code page 1251 and sends it; the send
 * callback then starts a receive on the same event args into a 1024-byte buffer. SendReceive waits
 * for both send and receive events and decodes the bytes received. Connect has to succeed before
 * SendReceive is called; otherwise SendReceive returns a fixed string.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO;
using Terminal.Service.Loging;
using Terminal.Providers.Security;

namespace Terminal.Providers.Network
{
    sealed class  SocketClient : IDisposable
    {
        /// <summary>
        /// These wait handles belong to this SocketClient instance.
        /// </summary>
        AutoResetEvent autoConnectEvent = new AutoResetEvent(false);
        /// <summary>
        /// SendReceive uses WaitAll on this pair, so it returns only after both slots have been
        /// set, one by OnSend and one by OnReceive or by the send-error path.
        /// </summary>
        AutoResetEvent[] autoSendReceiveEvents = new AutoResetEvent[]
        {
            new AutoResetEvent(false),
            new AutoResetEvent(false)
        };
      
        /// <summary>
        /// Indexes into autoSendReceiveEvents.
        /// </summary>
        const int ReceiveOperation = 1, SendOperation = 0;

        Socket _clientSocket;
        IPEndPoint hostEndPoint;
        internal SocketClient(string hostName, int port)
        {
            // IPAddress.Parse accepts only a literal address, so passing a host name throws
            // FormatException here.
            hostEndPoint = new IPEndPoint(IPAddress.Parse(hostName), port);
            _clientSocket = new Socket(hostEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        internal void Connect()
        {            
            SocketAsyncEventArgs connectArgs = new SocketAsyncEventArgs();
            connectArgs.UserToken = this._clientSocket;
            connectArgs.RemoteEndPoint = this.hostEndPoint;
            connectArgs.Completed += new EventHandler<SocketAsyncEventArgs>(OnConnect);

            // ConnectAsync returns false when the operation completed synchronously, in which case
            // Completed does not fire, so OnConnect is called directly; either way the event ends
            // up set before WaitOne.
            if (!_clientSocket.ConnectAsync(connectArgs))
                OnConnect(_clientSocket, connectArgs);
            autoConnectEvent.WaitOne();

            SocketError errorCode = connectArgs.SocketError;
            // A failed connect is rethrown as a SocketException that carries the socket error
            // code.
            if (errorCode != SocketError.Success)
            {
                throw new SocketException((Int32)errorCode);
            }
        }
        internal void Disconnect()
        {
            this._clientSocket.Disconnect(false);
        }

        void OnConnect(object sender, SocketAsyncEventArgs e)
        {
            // connected is assigned before the event is set, so Connect returns with this flag
            // already reflecting the result.
            connected = (e.SocketError == SocketError.Success);
            try
            {
            autoConnectEvent.Set();
            }
            catch (Exception)
            {
                this.Dispose();
                return;
            }
        }
        private bool connected = false;
       
        void OnReceive(object sender, SocketAsyncEventArgs e)
        {
            try
            {
                autoSendReceiveEvents[SendOperation].Set();
            }catch (Exception){ }
        }

        void OnSend(object sender, SocketAsyncEventArgs e)
        {
            try
            {
                autoSendReceiveEvents[ReceiveOperation].Set();

                if (e.SocketError == SocketError.Success)
                {
                    if (e.LastOperation == SocketAsyncOperation.Send)
                    {
                        Socket s = e.UserToken as Socket;
                        // Only one receive is issued, so a reply is cut to whatever that single
                        // receive returns, at most 1024 bytes.
                        byte[] receiveBuffer = new byte[1024];
                        e.SetBuffer(receiveBuffer, 0, receiveBuffer.Length);
                        e.Completed += new EventHandler<SocketAsyncEventArgs>(OnReceive);
                        // Same synchronous-completion pattern as in Connect: a false return means
                        // the Completed event will not fire.
                        if (!s.ReceiveAsync(e))
                            OnReceive(s, e);
                    }
                }
                else
                {
                    // On a send error no receive is started, so the receive slot is set here so that
                    // WaitAll in SendReceive returns.
                    autoSendReceiveEvents[SendOperation].Set();
                    this.ProcessError(e);
                }
            }
            catch(Exception ex)
            {                
                Logs.AppError.Warning(ex.ToString());
            }            
        }
        /// <summary>
        /// Shuts the socket down in both directions and closes it, but only while it is connected;
        /// a failed shutdown is ignored and the close is still tried.
        /// </summary>
        private void ProcessError(SocketAsyncEventArgs e)
        {
            Socket s = e.UserToken as Socket;
            if (s.Connected)
            {                                   
                try
                {                    
                    s.Shutdown(SocketShutdown.Both);
                }
                catch (Exception){}
                finally
                {
                    if (s.Connected)
                    {
                        s.Close();
                    }
                }
            }        
        }

        internal string SendReceive(string message)
        {
            if (connected)
            {
                // Code page 1251 is used for both the request and the decoded reply.
                var request = Encoding.GetEncoding(1251).GetBytes(message);

                var sendEventArg = new SocketAsyncEventArgs();
                sendEventArg.SetBuffer(request, 0, request.Length);
                sendEventArg.UserToken = this._clientSocket;
                sendEventArg.RemoteEndPoint = this.hostEndPoint;
                sendEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(this.OnSend);
                if (!this._clientSocket.SendAsync(sendEventArg))
                    this.OnSend(this._clientSocket, sendEventArg);
                // Blocks with no timeout until both events are set.
                WaitHandle.WaitAll(autoSendReceiveEvents);
                // The same event args carry the receive, so the buffer, offset and byte count here
                // are those of the received reply.
                return Encoding.GetEncoding(1251).GetString(sendEventArg.Buffer, sendEventArg.Offset, sendEventArg.BytesTransferred);
            }
            else
                return "oops";
        }

        internal bool Connected
        {
            // Reads the socket's own state, unlike the private connected flag, which only
            // OnConnect sets.
            get { return this._clientSocket.Connected; }
        }

        /// <summary>
        /// The events being closed belong to this instance only.
        /// </summary>
        public void Dispose()
        {
            // Setting the connect event releases a thread that is still blocked in Connect.
            autoConnectEvent.Set();
            autoSendReceiveEvents[SendOperation].Close();
            autoSendReceiveEvents[ReceiveOperation].Close();
            if (_clientSocket.Connected) _clientSocket.Close();            
        }
    }
}
