/*
 * Adapts the library's socket client for the browser: sends go through whichever S101SocketClient
 * is held, and each decoded frame comes back through OnFrame. OnFrame turns every child of the
 * root collection into a GlowElement, chosen by the child's type or kind, and hands the result to
 * OnEmberResponse. The held client is the shared state: Disconnect clears it, and every send reads
 * it once into a local.
 */
using selvanix;
using TestingEmberPlusApp.Ember;
using TestingEmberPlusApp.Glow;
using TestingEmberPlusApp.Glow.GlowFunction;
using TestingEmberPlusApp.Glow.GlowNode;
using TestingEmberPlusApp.Glow.GlowParameter;
using Zenvatix.SimplSharp.EmberPlus.Glow;

namespace TestingEmberPlusApp
{
    /// <summary>
    /// The browser's Ember+ client, on the library's S101 client and decoder: the link opens when
    /// the client is made, each reply is handed on as a GlowDocument, whose Root is null when the
    /// reply holds no elements (an invocation result), and after Disconnect the client sends
    /// nothing more.
    /// </summary>
    public class S101Client
    {
        /// <summary>
        /// Null after Disconnect; GetDirectory, InvokeFunction and Disconnect each read it into a
        /// local first, so a Disconnect between their null check and their call cannot empty it
        /// under them.
        /// </summary>
        private S101SocketClient client;

        public delegate void EmberResponseHandler(GlowDocument document);

        public EmberResponseHandler OnEmberResponse;

        public S101Client(string host, ushort port, bool autoConnect, ushort interval)
        {
            // FrameReceived is set in the initializer, before OnTimer connects, so no reply can
            // arrive without a receiver.
            this.client = new S101SocketClient(host, port, autoConnect, interval, null) { FrameReceived = this.OnFrame };
            // Connects and starts receiving now, as the timer does when autoConnect is set.
            this.client.OnTimer(null);
        }

        public void GetDirectory()
        {
            // An empty path asks for the top of the tree.
            this.GetDirectory(new int[0]);
        }

        public void GetDirectory(int[] path)
        {
            S101SocketClient current = this.client;
            if (current != null)
                current.SendGetDirectory(path);
        }

        public void InvokeFunction(int[] path)
        {
            S101SocketClient current = this.client;
            if (current != null)
                current.SendInvoke(path);
        }

        public void Disconnect()
        {
            S101SocketClient current = this.client;
            // Cleared before the link is closed, so any send from then on finds null and does
            // nothing.
            this.client = null;
            if (current != null)
                current.Disconnect();
        }

        private void OnFrame(EmberEncoder message)
        {
            EmberResponseHandler handler = this.OnEmberResponse;
            RootCollection collection = message.GetRootElement();
            // With no handler attached the decoded frame is dropped.
            if (handler == null)
                return;
            if (collection == null)
            {
                handler(new GlowDocument());
                return;
            }

            GlowRootElementCollection root = new GlowRootElementCollection();
            foreach (Element child in collection.Root.Children)
            {
                GlowElement element;
                // Parameters are recognised by type and functions by kind; everything else, a
                // matrix included, becomes a GlowQualifiedNode.
                if (child is QualifiedParameterElement)
                    element = new GlowQualifiedParameter { contents = { Value = ToData((child as QualifiedParameterElement).GetContents() as ParameterContents) } };
                else if (child.Kind == EmberElementKind.QualifiedFunction)
                    element = new GlowQualifiedFunction();
                else
                    element = new GlowQualifiedNode();
                element.Name = child.GetName();
                // Path arrays come from the element's relative OIDs, e.g. parameter 1.2 gives { 1,
                // 2 } with parent { 1 }.
                element.path = new DataPath { Value = child.GetPath().GetOidValue() };
                element.parentPath = new DataPath { Value = child.GetParentPath().GetOidValue() };
                root.Children.Add(element);
            }
            handler(new GlowDocument { Root = root });
        }

        /// <summary>
        /// The parameter's value: Slot3 of its contents.
        /// </summary>
        private static object ToData(ParameterContents selector)
        {
            // A value of any other type, or no value at all, maps to null.
            TypedValue value = selector.Slot3;
            if (value is IntegerValue)
                return new DataInteger { Value = (value as IntegerValue).GetIntegerValue() };
            if (value is StringValue)
                return new DataString { Value = (value as StringValue).GetStringValue() };
            if (value is RelativeOidValue)
                return new DataPath { Value = (value as RelativeOidValue).GetOidValue() };
            if (value is BooleanValue)
                return new DataBoolean { Value = (value as BooleanValue).GetBooleanValue() };
            return null;
        }
    }
}
