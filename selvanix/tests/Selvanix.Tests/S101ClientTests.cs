/*
 * Runs the browser's requests through S101Client against the test device. Each test builds its own
 * client, which connects on construction and queues every GlowDocument it is handed; Dispose
 * disconnects it. Reply waits for the next document, and Child picks the element at a path.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using TestingEmberPlusApp;
using TestingEmberPlusApp.Ember;
using TestingEmberPlusApp.Glow;
using TestingEmberPlusApp.Glow.GlowFunction;
using TestingEmberPlusApp.Glow.GlowNode;
using TestingEmberPlusApp.Glow.GlowParameter;
using Xunit;
using Zenvatix.SimplSharp.EmberPlus.Glow;

namespace Selvanix.Tests
{
    /// <summary>
    /// The browser's jobs through S101Client, as BrowserViewModel calls it, against the device
    /// stand-in.
    /// </summary>
    public sealed class S101ClientTests : IDisposable
    {
        readonly BlockingCollection<GlowDocument> replies = new BlockingCollection<GlowDocument>();
        /// <summary>
        /// autoConnect is false, yet the constructor connects at once.
        /// </summary>
        readonly S101Client client = new S101Client(Device.Host, Device.Port, false, 3000);

        public S101ClientTests()
        {
            client.OnEmberResponse = replies.Add;
        }

        public void Dispose()
        {
            client.Disconnect();
        }

        GlowDocument Reply(int milliseconds = 5000)
        {
            // Returns null when nothing arrives in time.
            replies.TryTake(out GlowDocument document, milliseconds);
            return document;
        }

        GlowElement Child(GlowDocument document, params int[] path)
        {
            // Single throws if no child, or more than one, has the path.
            return document.Root.Children.Single(child => child.path.Value.SequenceEqual(path));
        }

        [Fact]
        public void GetDirectoryRightAfterConstructionBringsTheTopNode()
        {
            client.GetDirectory();
            // The top of the tree is one node, "studio", with an empty parent path.
            var studio = Assert.IsType<GlowQualifiedNode>(Assert.Single(Reply().Root.Children));
            Assert.Equal("studio", studio.Name);
            Assert.Empty(studio.parentPath.Value);
        }

        [Fact]
        public void GetDirectoryOfANodeBringsItsParametersWithTheirValues()
        {
            client.GetDirectory(new[] { 1 });
            var reply = Reply();
            var gain = Assert.IsType<GlowQualifiedParameter>(Child(reply, 1, 1));
            Assert.Equal("gain", gain.Name);
            Assert.Equal(new[] { 1 }, gain.parentPath.Value);
            // Here the gain is the signed -20 in a DataInteger, not the 65516 EmberPlusClient
            // reports.
            Assert.Equal(-20, Assert.IsType<DataInteger>(gain.contents.Value).Value);
            Assert.Equal("Studio A", Assert.IsType<DataString>(((GlowQualifiedParameter)Child(reply, 1, 2)).contents.Value).Value);
            Assert.False(Assert.IsType<DataBoolean>(((GlowQualifiedParameter)Child(reply, 1, 3)).contents.Value).Value);
            Assert.Equal("level", Assert.IsType<GlowQualifiedParameter>(Child(reply, 1, 5)).Name);
            var tools = Assert.IsType<GlowQualifiedNode>(Child(reply, 1, 6));
            Assert.Equal("tools", tools.Name);
            Assert.Equal(new[] { 1 }, tools.parentPath.Value);
        }

        [Fact]
        public void GetDirectoryOfANodeBringsItsFunction()
        {
            client.GetDirectory(new[] { 1, 6 });
            var reply = Reply();
            var add = Assert.IsType<GlowQualifiedFunction>(Child(reply, 1, 6, 1));
            Assert.Equal("add", add.Name);
            Assert.Equal(new[] { 1, 6 }, add.parentPath.Value);
            Assert.Equal("count", Assert.IsType<GlowQualifiedParameter>(Child(reply, 1, 6, 2)).Name);
        }

        [Fact]
        public void InvokeFunctionIsAnsweredAndTheLinkKeepsWorking()
        {
            client.InvokeFunction(new[] { 1, 6, 1 });
            // An invocation result holds no elements, so the document's Root is null.
            Assert.Null(Reply().Root);
            client.GetDirectory(new[] { 1, 6 });
            Assert.IsType<GlowQualifiedParameter>(Child(Reply(), 1, 6, 2));
        }

        [Fact]
        public void AfterDisconnectTheLinkStaysClosed()
        {
            // Dispose calls Disconnect again, which does nothing once the client is cleared.
            client.Disconnect();
            client.GetDirectory();
            // After a second with no reply, Reply returns null.
            Assert.Null(Reply(1000));
        }
    }
}
