// Stands in for the control processor's SDK (Crestron.SimplSharp.CrestronSockets): a real TCP
// client on System.Net.Sockets with only the members the SIMPL# library calls.
using System;
using System.Net.Sockets;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// This stub has only four of the SDK's socket states, so no other status is ever reported,
    /// such as waiting, DNS lookup or link lost.
    /// </summary>
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_BROKEN_REMOTE
    }

    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_CONNECTION_FAILED,
        SOCKET_NOT_CONNECTED,
        SOCKET_OPERATION_PENDING
    }

    public delegate void TCPClientReceiveCallback(TCPClient client, int count);

    public class TCPClient
    {
        readonly string host;
        readonly int port;
        Socket socket;

        public TCPClient(string host, int port, int bufferSize)
        {
            this.host = host;
            this.port = port;
            IncomingDataBuffer = new byte[bufferSize];
            ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        }

        public byte[] IncomingDataBuffer { get; private set; }

        public SocketStatus ClientStatus { get; private set; }

        public SocketErrorCodes ConnectToServer()
        {
            Close();
            try
            {
                Socket current = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket = current;
                current.Connect(host, port);
                ClientStatus = SocketStatus.SOCKET_STATUS_CONNECTED;
                return SocketErrorCodes.SOCKET_OK;
            }
            // A connect whose socket an overlapping connect closed has failed too.
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                Close();
                ClientStatus = SocketStatus.SOCKET_STATUS_CONNECT_FAILED;
                return SocketErrorCodes.SOCKET_CONNECTION_FAILED;
            }
        }

        public SocketErrorCodes SendData(byte[] data, int count)
        {
            Socket current = socket;
            if (current == null || ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            current.Send(data, 0, count, SocketFlags.None);
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>
        /// Reads once in the background and calls back with the byte count, copied into
        /// IncomingDataBuffer; a peer that closes reports 0. A link closed here calls back no more.
        /// </summary>
        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            Socket current = socket;
            if (current == null || ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            byte[] buffer = new byte[IncomingDataBuffer.Length];
            current.ReceiveAsync(new ArraySegment<byte>(buffer), SocketFlags.None).ContinueWith(read =>
            {
                if (current != socket)
                    return;
                int count = read.IsCompletedSuccessfully ? read.Result : 0;
                if (count == 0)
                    ClientStatus = SocketStatus.SOCKET_STATUS_BROKEN_REMOTE;
                IncomingDataBuffer = buffer;
                callback(this, count);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            Close();
            ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            return SocketErrorCodes.SOCKET_OK;
        }

        void Close()
        {
            Socket current = socket;
            socket = null;
            if (current != null)
                current.Close();
        }
    }
}
