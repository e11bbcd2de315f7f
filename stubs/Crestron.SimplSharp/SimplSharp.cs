// Stands in for the control processor's SDK (Crestron.SimplSharp): only the members the SIMPL#
// library calls, doing their work on .NET.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    public class CCriticalSection
    {
        readonly object gate = new object();

        public void Enter()
        {
            Monitor.Enter(gate);
        }

        public void Leave()
        {
            Monitor.Exit(gate);
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    public class CTimer
    {
        readonly Timer timer;

        /// <summary>One-shot: calls back once after dueTime milliseconds.</summary>
        public CTimer(CTimerCallbackFunction callback, long dueTime)
            : this(callback, null, dueTime, Timeout.Infinite)
        {
        }

        /// <summary>Calls back after dueTime milliseconds, then every repeatTime milliseconds.</summary>
        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatTime)
        {
            timer = new Timer(state => callback(state), userSpecific, dueTime, repeatTime);
        }
    }

    public static class ErrorLog
    {
        public static void Notice(string format, params object[] args)
        {
            Write("Notice", format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write("Warning", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        static void Write(string level, string format, object[] args)
        {
            // Writes the entry to standard output as the level, a colon and the formatted text,
            // where the SDK's ErrorLog writes it to the control processor's error log.
            Console.WriteLine("{0}: {1}", level, string.Format(format, args));
        }
    }

    public class SimplSharpString
    {
        readonly string text;

        public SimplSharpString(string text)
        {
            this.text = text;
        }

        public static implicit operator SimplSharpString(string text)
        {
            return new SimplSharpString(text);
        }

        public override string ToString()
        {
            return text;
        }
    }

    public static class IPAddress
    {
        public static System.Net.IPAddress Parse(string address)
        {
            return System.Net.IPAddress.Parse(address);
        }
    }

    public static class CrestronConsole
    {
        /// <summary>
        /// There is no control-system console off the processor, so no command runs and the
        /// answer is always false.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = string.Empty;
            return false;
        }
    }
}

namespace Crestron.SimplSharp.Cryptography
{
    public class MD5
    {
        readonly System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

        public static MD5 Create()
        {
            return new MD5();
        }

        public byte[] ComputeHash(byte[] data)
        {
            return md5.ComputeHash(data);
        }
    }
}
