// The host's part: a stand-in for Crestron Home loading the UI Dynamic driver. It creates one
// driver instance, prints what the driver reports, and runs the commands and configuration passes
// typed on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.SDK;
using Sellevan.Chome.UiDynamic;

namespace UiDynamicHost
{
    /// <summary>Loads the driver and drives it from standard input.</summary>
    public static class Program
    {
        private const int MaxValueLength = 120;

        /// <summary>Runs until "quit" or the end of input, then disposes the driver.</summary>
        public static void Main()
        {
            var args = new DriverControllerCreationArgs
            {
                DriverId = "example",
                DriverDataDirectoryPath = Path.Combine(
                    Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory(), "user/Data/Drivers/UiDynamic"),
            };

            var driver = new UiDynamicEntryPoint().CreateDriverControllerInstance(args);
            driver.EventRaised += (s, e) => Console.WriteLine("event " + e.Id + " " + Shorten(e.Value));
            driver.PropertyChanged += (s, e) => Console.WriteLine("property " + e.Id + " = " + Shorten(e.Value));
            driver.DefinitionChanged += (s, e) => Console.WriteLine("definition changed");
            Console.WriteLine("Driver loaded. Type '<commandId> [name=value ...]', 'config <stepId> [reverse] [ItemId=value ...]' or 'quit'.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                if (words[0] == "quit")
                {
                    break;
                }

                try
                {
                    if (words[0] == "config" && words.Length > 1)
                    {
                        RunConfiguration(driver, words);
                    }
                    else
                    {
                        var result = driver.RunCommand(words[0], Values(words, 1));
                        Console.WriteLine("result " + result);
                    }
                }
                catch (Exception ex)
                {
                    // A failing command is reported and the host keeps reading, as the real host would.
                    Console.WriteLine("error " + ex.GetBaseException().Message);
                }
            }

            driver.Dispose();
        }

        private static void RunConfiguration(DriverController driver, string[] words)
        {
            var reverse = words.Length > 2 && words[2] == "reverse";
            var errors = driver.RunConfiguration(words[1], reverse, Values(words, reverse ? 3 : 2));
            if (errors == null || errors.ItemErrors == null || errors.ItemErrors.Count == 0)
            {
                Console.WriteLine("config ok");
                return;
            }

            foreach (var error in errors.ItemErrors)
            {
                Console.WriteLine("config error " + error.Key + ": " + error.Value);
            }
        }

        /// <summary>The name=value words from <paramref name="start"/> on; a word without '=' gets an empty value.</summary>
        private static IDictionary<string, string> Values(string[] words, int start)
        {
            var values = new Dictionary<string, string>();
            for (var i = start; i < words.Length; i++)
            {
                var cut = words[i].IndexOf('=');
                if (cut < 0)
                {
                    values[words[i]] = string.Empty;
                }
                else
                {
                    values[words[i].Substring(0, cut)] = words[i].Substring(cut + 1);
                }
            }

            return values;
        }

        private static string Shorten(object value)
        {
            // Line breaks are flattened so each report stays on one line.
            var text = value == null ? "(null)" : value.ToString().Replace("\r", "").Replace("\n", " ");
            return text.Length > MaxValueLength ? text.Substring(0, MaxValueLength) + "…" : text;
        }
    }
}
