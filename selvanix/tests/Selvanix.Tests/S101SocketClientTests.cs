/*
 * Exercises S101SocketClient directly: a local listener plays the device to test how frames that
 * TCP splits or joins are reassembled, and a second test connects to the test device with no timer
 * running.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using selvanix;
using Xunit;

namespace Selvanix.Tests
{
    /// <summary>
    /// The link under EmberManager and S101Client: frames as TCP delivers them, and a link brought
    /// up by a send.
    /// </summary>
    public class S101SocketClientTests
    {
        [Fact]
        public void FramesSplitAcrossReadsOrSharingOneAllArrive()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Parse(Device.Host), 0);
            listener.Start();
            var values = new BlockingCollection<string>();
            var client = new S101SocketClient(Device.Host, (ushort)((IPEndPoint)listener.LocalEndpoint).Port, false, 0, null);
            // As EmberManager reads each frame; a keep-alive request holds no elements.
            client.FrameReceived = message => values.Add((message.FindNodeByPath(new[] { 1, 2 }) as StringValue)?.GetStringValue());
            // OnTimer connects now, since autoConnect is false and the interval is 0.
            client.OnTimer(null);
            using (Socket device = listener.AcceptSocket())
            {
                byte[] keepAlive = FrameCodec.EncodeFrame(new byte[] { 0, 14, 1, 1 });
                byte[] first = Frame("first"), second = Frame("second");
                // The keep-alive and the first 10 octets of "first" go in one send, and the rest
                // of "first" with all of "second" in the next, 200 ms later, so one frame spans
                // two reads and two frames share one.
                device.Send(keepAlive.Concat(first.Take(10)).ToArray());
                Thread.Sleep(200);
                device.Send(first.Skip(10).Concat(second).ToArray());
                // All three must come out in order within five seconds, the keep-alive as null.
                Assert.Equal(new[] { null, "first", "second" }, values.GetConsumingEnumerable(new CancellationTokenSource(5000).Token).Take(3).ToArray());
            }
            client.Disconnect();
            listener.Stop();
        }

        [Fact]
        public void WithoutAutoConnectASendBringsUpTheLinkAndRepliesAreRead()
        {
            var replies = new BlockingCollection<EmberEncoder>();
            var client = new S101SocketClient(Device.Host, Device.Port, false, 0, null) { FrameReceived = replies.Add };
            // The first send connects and is dropped; the second is answered.
            client.SendGetDirectory(new[] { 1, 2 });
            client.SendGetDirectory(new[] { 1, 2 });
            Assert.True(replies.TryTake(out EmberEncoder reply, 5000));
            Assert.Equal("Studio A", (reply.FindNodeByPath(new[] { 1, 2 }) as StringValue).GetStringValue());
            client.Disconnect();
        }

        static byte[] Frame(string text)
        {
            var header = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Integer };
            // Wraps the encoded set-value for path 1.2 in a frame, as a device reply would arrive.
            return FrameCodec.EncodeFrame(new EmberEncoder().EncodeSetValue(new[] { 1, 2 }, header, new StringValue(text)));
        }
    }
}
