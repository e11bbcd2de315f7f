// Plays the control processor's SIMPL+ program, which can't run here: it creates one
// EmberPlusClient, prints what its delegates report, and calls the methods typed on standard
// input, one a line, e.g. "SetParameterPath 1.1" or "ConnectSourceToTarget 1 3".
using System;
using System.Linq;
using Crestron.SimplSharp;
using Zenvatix.SimplSharp.EmberPlus;

static class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: EmberHost MASTER_IP MASTER_PORT [BACKUP_IP BACKUP_PORT]");
            return;
        }
        var client = new EmberPlusClient();
        client.EmberIntegerUpdate = value => Console.WriteLine("EmberIntegerUpdate {0}", value);
        client.EmberStringUpdate = value => Console.WriteLine("EmberStringUpdate {0}", value);
        client.EmberClientConnectionUpdate = (master, backup) => Console.WriteLine("EmberClientConnectionUpdate {0} {1}", master, backup);
        client.EmberUpdateConnectionStates = source => Console.WriteLine("EmberUpdateConnectionStates {0}", source);
        client.Initialise(args[0], ushort.Parse(args[1]), args.Length > 2 ? args[2] : "", args.Length > 3 ? ushort.Parse(args[3]) : (ushort)0, "", 1, 1000);
        Console.WriteLine("LicenceIsOk {0}", client.LicenceIsOk);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string name = line.Trim().Split(' ')[0];
            if (name.Length == 0)
                continue;
            var method = typeof(EmberPlusClient).GetMethod(name);
            if (method == null)
            {
                Console.WriteLine("no method {0}", name);
                continue;
            }
            // The last parameter takes the rest of the line, so a string value may hold spaces.
            var parameters = method.GetParameters();
            string[] words = line.TrimStart().Split(' ', parameters.Length + 1).Skip(1).ToArray();
            try
            {
                object[] values = parameters.Select((parameter, i) => parameter.ParameterType == typeof(SimplSharpString)
                    ? new SimplSharpString(i < words.Length ? words[i] : "") : Convert.ChangeType(words[i], parameter.ParameterType)).ToArray();
                method.Invoke(client, values);
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: {1}", name, (e.InnerException ?? e).Message);
            }
        }
    }
}
