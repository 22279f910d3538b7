/*
 * Loads ExampleSettings from the file named by the only command-line argument, and writes the
 * defaults there first if loading fails. It then copies the values into an ExampleMessage,
 * round-trips that message through CompactSerializer, and prints both sets of values along with
 * the byte count. The message type has to be registered before Serialize is called. The settings
 * are read before anything is copied into the message.
 */
using System;
using System.Net;

namespace CustomSerializer.Example
{
    public enum Level
    {
        Low,
        Medium,
        High
    }

    /// <summary>
    /// Settings that the example loads from the file named on the command line.
    /// </summary>
    public class ExampleSettings : FileSettingsSerializer
    {
        public string Name = "example";
        public int Port = 8080;
        public Level Level = Level.Medium;
        public IPAddress Address = IPAddress.Loopback;
        public int[] Values = { 1, 2, 3 };
    }

    /// <summary>
    /// The message that the loaded settings are copied into and sent through CompactSerializer.
    /// </summary>
    public class ExampleMessage
    {
        [FieldOrder(1)] public string Name;
        [FieldOrder(2)] public int Port;
        [FieldOrder(3)] public Level Level;
        [FieldOrder(4)] public string Address;
        [FieldOrder(5)] public int[] Values;
    }

    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <settings file>");
                return 1;
            }
            // Without SetFilename the settings would use the default name built from the class
            // name, such as ExampleSettings.cfg.
            ExampleSettings settings = new ExampleSettings();
            settings.SetFilename(args[0]);
            // LoadSettings returns false when the file can't be read, such as when it doesn't
            // exist; the object then still holds its field initializers, which SaveSettings writes
            // out.
            if (!settings.LoadSettings())
            {
                settings.SaveSettings();
                Console.WriteLine("Wrote the defaults to " + args[0]);
            }
            Print("Loaded", settings.Name, settings.Port, settings.Level, settings.Address.ToString(), settings.Values);

            // Serialize writes id 100 at the front of the bytes, and Deserialize uses it to pick
            // ExampleMessage; registering the same id or type a second time throws.
            CompactSerializer.RegisterType(100, typeof(ExampleMessage));
            ExampleMessage message = new ExampleMessage
            {
                Name = settings.Name,
                Port = settings.Port,
                Level = settings.Level,
                Address = settings.Address.ToString(),
                Values = settings.Values
            };
            byte[] bytes = CompactSerializer.Serialize(message);
            ExampleMessage back = (ExampleMessage)CompactSerializer.Deserialize(bytes);
            Console.WriteLine("Serialized to " + bytes.Length + " bytes");
            Print("Deserialized", back.Name, back.Port, back.Level, back.Address, back.Values);
            return 0;
        }

        static void Print(string title, string name, int port, Level level, string address, int[] values)
        {
            Console.WriteLine(title + ": Name = " + name + ", Port = " + port + ", Level = " + level
                + ", Address = " + address + ", Values = " + string.Join(",", values));
        }
    }
}
