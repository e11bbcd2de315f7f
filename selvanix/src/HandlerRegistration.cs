/*
 * Pairs a ValueHandler, a callback taking one TypedValue, with an int array path.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;


namespace selvanix
{
    internal delegate void ValueHandler(TypedValue value);

    internal sealed class HandlerRegistration
    {
        public ValueHandler Handler;

        public int[] Path;
    }
}
