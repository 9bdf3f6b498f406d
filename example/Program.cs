/*
 * Runs a console demo of the shared helpers in a fixed order. It reads a config value and binds
 * the Shop section, then prints the Order database's master and slave connection strings. It
 * generates a key, shows TaskCacheItem answering a second call with the same key, and round-trips
 * the shop through XML. Only when a command-line argument is given does it send NLog output to the
 * console and fetch that argument as a URL, printing the body.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FensaZo.Common;
using Go.Common.Tools;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace FensaZo.Common.Example
{
    /// <summary>
    /// A short program that uses FensaZo.Common. Given a URL, it also fetches that URL.
    /// </summary>
    public class Program
    {
        public class Shop
        {
            public string Title { get; set; }
            public string[] Tags { get; set; }
        }

        public static async Task Main(string[] args)
        {
            Console.WriteLine("AppName: " + ConfigHelper.GetConfig("AppName", ""));
            var shop = ConfigHelper.GetModel("Shop", new Shop());
            Console.WriteLine($"Shop: {shop.Title} [{string.Join(", ", shop.Tags)}]");

            var connection = DbConnectionHelper.GetSqlSugarClient("Order").CurrentConnectionConfig;
            Console.WriteLine("Order master: " + connection.ConnectionString);
            foreach (var slave in connection.SlaveConnectionConfigs)
            {
                Console.WriteLine("Order slave: " + slave.ConnectionString);
            }

            Console.WriteLine("Key: " + KeyIDHelper.Generator("A"));

            int runs = 0;
            // runs is read in the same interpolated string after TaskRun returns, because
            // interpolation evaluates left to right, so each line shows the count including that
            // call.
            Func<int> compute = () => ++runs * 42;
            Console.WriteLine($"TaskRun: {TaskCacheItem<int>.TaskRun("answer", false, compute)} (function runs: {runs})");
            Console.WriteLine($"TaskRun from cache: {TaskCacheItem<int>.TaskRun("answer", false, compute)} (function runs: {runs})");

            string xml = XmlSerializerHelper.Serialize(shop);
            Console.WriteLine(xml);
            Console.WriteLine("Read back from XML: " + XmlSerializerHelper.Deserialize<Shop>(xml).Title);

            if (args.Length > 0)
            {
                // Logging is set up only on this path, just before the request, so the helper's
                // entries for the fetch reach the console with their level and message.
                var logConfig = new LoggingConfiguration();
                logConfig.AddRuleForAllLevels(new ConsoleTarget { Layout = "${level}: ${message}" });
                LogManager.Configuration = logConfig;
                // A null header dictionary adds no extra headers. With string as the type
                // argument, the body comes back as text rather than parsed JSON, as the tests
                // expect.
                string body = await HttpClientHelper.AsyncGetWithHeader<string>(args[0], null, CancellationToken.None);
                Console.WriteLine("Body: " + body);
            }
        }
    }
}
