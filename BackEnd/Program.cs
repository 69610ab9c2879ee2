/*
 * Runs one connector from the command line. The first argument names the connector assembly, the
 * second picks sync, fetch or unknown, and fetch also takes a client ID. Only the sync path gets
 * the configuration and a console logger; both fetch paths get a blank FetchClientSettings. Create
 * finds the connector's class by interface, and Describe turns each synced client into one output
 * line.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CRM_SDK;
using FetchIT.Core.DatabaseModels;
using FetchIT.Core.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BackEnd
{
    /// <summary>
    /// Does the host's part: reads appsettings.json beside it (environment variables override it),
    /// loads the connector named first, and runs sync, fetch &lt;clientId&gt; or unknown on it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Short-circuiting keeps args[1] from being read when fewer than two arguments came;
            // exit code 2 marks bad usage, as it does for an unknown command.
            if (args.Length < 2 || (args[1] == "fetch" && args.Length < 3))
            {
                Console.Error.WriteLine("usage: BackEnd.exe AVIMark|Impromed sync|fetch <clientId>|unknown");
                return 2;
            }
            // The JSON file is looked for beside the executable, not in the working directory, and
            // may be missing; environment variables are added after it, so they win on equal keys.
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"), optional: true)
                .AddEnvironmentVariables()
                .Build();
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            var connector = Assembly.Load(args[0]);

            switch (args[1])
            {
                case "sync":
                    var sync = Create<IClientSync>(connector);
                    sync.SetupConfiguration(configuration);
                    sync.SetupLogger(loggerFactory.CreateLogger(args[0]));
                    foreach (var client in sync.RunSync())
                        Console.WriteLine(Describe(client));
                    return 0;
                case "fetch":
                    var fetch = Create<IClientFetch>(connector);
                    fetch.Setup(new FetchClientSettings());
                    // Prints the result's enum name; the exit code stays 0 whatever the fetch
                    // reports.
                    Console.WriteLine(fetch.FetchClient(new PhoneClient { ClientId = args[2] }));
                    return 0;
                case "unknown":
                    var unknown = Create<IClientFetch>(connector);
                    unknown.Setup(new FetchClientSettings());
                    Console.WriteLine(unknown.FetchUnknownClient(new IncomingCallMQTT()));
                    return 0;
                default:
                    Console.Error.WriteLine("unknown command: " + args[1]);
                    return 2;
            }
        }

        /// <summary>The connector's class of that interface; the Impromed classes are internal.</summary>
        public static T Create<T>(Assembly connector)
        {
            // First throws InvalidOperationException when no concrete type implements T; nonPublic
            // lets Activator use a non-public parameterless constructor.
            var type = connector.GetTypes().First(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);
            return (T)Activator.CreateInstance(type, nonPublic: true);
        }

        /// <summary>The client's ID and names, then each non-empty number as Slot=number.</summary>
        private static string Describe(PhoneClient client)
        {
            // The cast relies on every PhoneClient property being a string. Example: ID 1, Ann
            // Smith, Phone 5551234567 and the rest empty gives "1 Ann Smith Phone=5551234567"; a
            // null name still takes its place as an empty field, leaving two spaces.
            var numbers = typeof(PhoneClient).GetProperties()
                .Where(p => p.Name != nameof(PhoneClient.ClientId) && p.Name != nameof(PhoneClient.FirstName) && p.Name != nameof(PhoneClient.LastName))
                .Select(p => (p.Name, Value: (string)p.GetValue(client)))
                .Where(p => !string.IsNullOrEmpty(p.Value))
                .Select(p => p.Name + "=" + p.Value);
            return string.Join(" ", new[] { client.ClientId, client.FirstName, client.LastName }.Concat(numbers));
        }
    }
}
