using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace selvanix
{
    /// <summary>
    /// An implementation of the Ember+ client using the S101 interface over TCP.
    /// </summary>
    internal sealed class S101SocketClient
    {
        private static readonly string LogPrefix;
        private bool autoConnect;
        private readonly TCPClient client;
        private string host;
        private int port;

        private EmberEncoder lastMessage;

        public FrameHandler FrameReceived;

        public ConnectionStateHandler ConnectionChanged;

        /// <summary>
        /// Received bytes not yet ended by a frame's end marker.
        /// </summary>
        private byte[] buffer = new byte[0];
        private CTimer timer;

        public delegate void ConnectionStateHandler(bool connected, S101SocketClient client);

        public delegate void FrameHandler(EmberEncoder message);

        /// <summary>
        /// Instantiate new Ember client instance for S101 over TCP
        /// </summary>
        public S101SocketClient(string host, ushort port, bool autoConnect, ushort interval, ConnectionStateHandler handler)
        {
            try
            {
                this.host = host;
                this.port = port;
                // If construction throws, the error is only logged. The client field stays null
                // and later calls will throw.
                this.client = new TCPClient(this.host, this.port, 8192);
                if (handler != null)
                    this.ConnectionChanged = handler;
                this.autoConnect = autoConnect;
                // Without autoConnect no timer runs, so the link comes up through OnTimer or
                // Send, and either starts the receive loop.
                if ((this.autoConnect))
                    this.SetTimer(new CTimer(this.OnTimer, null, interval, interval));
            }
            catch (Exception ex)
            {
                ErrorLog.Error("{0}: IP:{1} connection - {2}", LogPrefix, this.host, ex.Message);
            }
        }

        static S101SocketClient()
        {
            LogPrefix = "EmberPlus/S101Client";
        }

        private CTimer GetTimer()
        {
            return this.timer;
        }

        private void SetTimer(CTimer value)
        {
            this.timer = value;
        }

        /// <summary>
        /// Gets the IP for the Ember device that was passed in.
        /// </summary>
        public string GetHost()
        {
            return host;
        }

        /// <summary>
        /// Reports whether the Ember device is connected.
        /// </summary>
        public bool IsConnected()
        {
            return this.client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
        }

        private bool ValidateReceiveResult(int count)
        {
            if (count == 0)
            {
                // Zero bytes means the peer closed the socket. The client disconnects so the timer
                // can reconnect.
                ErrorLog.Error("{0}: IP:{1} Socket closed - {1}", LogPrefix, host, host);
                Disconnect();
                return false;
            }
            if (count < 0)
            {
                ErrorLog.Error("{0}: IP:{1} Socket failed to connet to the ip server - {1}", LogPrefix, host, host);
                Disconnect();
                return false;
            }
            return true;
        }

        private void Send(byte[] data)
        {
            var frame = FrameCodec.EncodeFrame(data);

            try
            {
                // When disconnected, this call connects, starts receiving and drops the frame. The
                // caller has to send again once the link is up.
                if (this.client.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                {
                    if (this.client.ConnectToServer() == SocketErrorCodes.SOCKET_OK)
                        this.client.ReceiveDataAsync(this.OnDataReceived);
                }
                else
                {
                    try
                    {
                        if (this.client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
                            this.client.SendData(frame, frame.Length);
                        else
                        {
                            ErrorLog.Error("{0}: IP:{1} Socket status - {2}", LogPrefix, host, this.client.ClientStatus);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Error("{0}: IP:{1} Socket failed while it trying to send data - {2}", LogPrefix, host, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Error("{0}: IP:{1} Socket failed to connect - {2}", LogPrefix, host, ex.Message);
            }
        }

        /// <summary>
        /// Does nothing while connected. Otherwise it reconnects, reports the result and re-arms
        /// receive, even if the connect failed.
        /// </summary>
        internal void OnTimer(object state)
        {
            var handler = this.ConnectionChanged;
            if (this.client.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                var result = this.client.ConnectToServer();

                if (handler != null)
                {
                    if (result == SocketErrorCodes.SOCKET_OK)
                        ConnectionChanged(true, this);
                    else
                        ConnectionChanged(false, this);
                }
                result = this.client.ReceiveDataAsync(this.OnDataReceived);
            }
        }

        /// <summary> Disconnect the TCP/IP connection
        /// </summary>
        public void Disconnect()
        {
            try
            {
                this.client.DisconnectFromServer();
            }
            catch (Exception ex)
            {
                ErrorLog.Error("{0}: IP:{1} Socket failed to disconnect - {2}", LogPrefix, host, ex.Message);
            }
        }

        private void OnDataReceived(TCPClient tcpClient, int count)
        {
            if (this.ValidateReceiveResult(count))
            {
                byte[] incoming = tcpClient.IncomingDataBuffer;
                // The bytes are added to those kept from earlier reads, and each frame is decoded
                // once its end marker (255) is in, so a frame split across reads arrives whole and
                // every frame of a read is decoded.
                int received = Math.Min(count, incoming.Length);
                byte[] kept = buffer;
                buffer = new byte[kept.Length + received];
                Array.Copy(kept, buffer, kept.Length);
                Array.Copy(incoming, 0, buffer, kept.Length, received);
                int end;
                while ((end = Array.IndexOf(this.buffer, (byte)255)) >= 0)
                {
                    byte[] frame = FrameCodec.DecodeFrame(this.buffer);
                    this.buffer = this.buffer.Skip(end + 1).ToArray();
                    if (frame != null)
                    {
                        this.lastMessage = new EmberEncoder();
                        this.lastMessage.DecodeFrame(frame);
                        var handler = this.FrameReceived;
                        if (handler != null)
                            handler(this.lastMessage);
                    }
                }
                // Re-arms the receive. If this step is skipped, no further data is read until the
                // timer reconnects.
                this.client.ReceiveDataAsync(this.OnDataReceived);
            }
            else
            {
                // A closed link's unfinished frame is not carried into the next connection.
                this.buffer = new byte[0];
            }
        }

        /// <summary>
        /// Get Information about Root Element
        /// </summary>
        /// <param name="path">Path to element; an empty path is the root</param>
        public void SendGetDirectory(int[] path)
        {
            this.SendCommand(path, EmberElementKind.QualifiedNode, InvocationElement.CommandType.GetDirectory);
        }

        /// <summary>
        /// Invoke the function at path, with no arguments.
        /// </summary>
        public void SendInvoke(int[] path)
        {
            this.SendCommand(path, EmberElementKind.QualifiedFunction, InvocationElement.CommandType.Invoke);
        }

        private void SendCommand(int[] path, EmberElementKind kind, InvocationElement.CommandType command)
        {
            RootCollection root = new RootCollection();
            if (path.Length == 0)
            {
                root.Root.Children.Add(new InvocationElement(command));
                this.SendRequest(root);
                return;
            }
            QualifiedNodeElement request = new QualifiedNodeElement();
            request.Kind = kind;
            request.GetPath().SetValueType(EmberElementType.RelativeOid);
            int[] oid = path;
            request.GetPath().SetOidValue(oid);
            request.Children.Add(new InvocationElement(command));
            root.Root.Children.Add(request);
            this.SendRequest(root);
        }

        private void SendRequest(RootCollection root)
        {
            EmberEncoder encoder = new EmberEncoder();
            byte[] data = encoder.EncodeRoot(root);
            this.Send(data);
        }

        /// <summary>
        /// Subscribe to element
        /// </summary>
        /// <param name="path"></param>
        public void SendSubscribe(int[] path)
        {
            RootCollection root = new RootCollection();
            // Same shape as SendGetDirectory, but built on a QualifiedParameterElement. It still sends
            // GetDirectory.
            QualifiedParameterElement response = new QualifiedParameterElement();

            response.GetPath().SetValueType(EmberElementType.RelativeOid);
            int[] oid = path;
            response.GetPath().SetOidValue(oid);

            response.Children.Add(new InvocationElement(InvocationElement.CommandType.GetDirectory));
            root.Root.Children.Add(response);
            this.SendRequest(root);
        }

        /// <summary>
        /// Connect a matrix source to a target.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="target"></param>
        /// <param name="source"></param>
        public void SendIntegerValue(int[] path, int target, int source)
        {
            // Target and a single source go into one crosspoint connect invocation. Only one
            // source is sent per call.
            var sources = new int[1];
            sources[0] = source;
            var invocation = new InvocationRequest(target, sources, CommandKind.Connect, FlagKind.None);
            this.SendInvocation(path, invocation);
        }

        /// <summary>
        /// Disconnect a matrix source from a target.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="target"></param>
        /// <param name="source"></param>
        public void SendIntegerCommand(int[] path, int target, int source)
        {
            var sources = new int[1];
            sources[0] = source;
            var invocation = new InvocationRequest(target, sources, CommandKind.Disconnect, FlagKind.None);
            this.SendInvocation(path, invocation);
        }

        /// <summary>
        /// Shared by connect and disconnect. The path is set on the request before
        /// encoding.
        /// </summary>
        private void SendInvocation(int[] path, InvocationRequest invocation)
        {
            var root = new RootCollection();
            QualifiedMatrixElement request = new QualifiedMatrixElement();
            request.SetRootNode(invocation);
            request.GetPath().SetOidValue(path);
            root.Root.SetParameter(request);
            EmberEncoder encoder = new EmberEncoder();
            byte[] data = encoder.EncodeRootParameter(root);
            this.Send(data);
        }

        /// <summary>
        /// Set an integer value for a specific node
        /// </summary>
        /// <param name="path"></param>
        /// <param name="value"></param>
        public void SendInteger(int[] path, int value)
        {
            TypedValue typed;
            var integer = new IntegerValue();
            integer.SetIntegerValue(value);
            typed = integer;
            this.SendValue(path, typed);
        }

        public void SendString(int[] path, string value)
        {
            TypedValue typed;
            StringValue text = new StringValue();
            text.SetStringValue(value);
            typed = text;
            this.SendValue(path, typed);
        }

        /// <summary>
        /// Set value for specific node... used when dragging and dropping to change gain value
        /// </summary>
        public void SendReal(int[] path, float value)
        {
            TypedValue typed;
            RealValue real = new RealValue();
            real.SetRealValue(value);
            typed = real;
            this.SendValue(path, typed);
        }

        private void SendValue(int[] path, TypedValue value)
        {
            // Context tag 2, Integer's number, is the parameter's value field; the value's own
            // type tag, Integer, UTF8String or Real, is written inside it.
            var header = new Header {Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Integer};
            var encoder = new EmberEncoder();
            byte[] data = encoder.EncodeSetValue(path, header, value);
            this.Send(data);
        }
    }
}
