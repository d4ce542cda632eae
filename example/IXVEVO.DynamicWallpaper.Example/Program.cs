using System;
using System.Reflection;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace IXVEVO.DynamicWallpaper.Example
{
    /// <summary>
    /// Does the host's part: starts the client, joins it to a connection and sends it one request.
    /// Usage: IXVEVO.DynamicWallpaper.Example.exe &lt;name of a DynamicWallpaperCmd constant&gt; [value in JSON]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Send the request named on the command line and print the reply.
        /// </summary>
        public static int Main(string[] args)
        {
            // GetField looks the name up among the public fields of DynamicWallpaperCmd. No
            // argument, or a name that matches no field, gives null and exit code 1.
            FieldInfo command = args.Length > 0 ? typeof(DynamicWallpaperCmd).GetField(args[0]) : null;
            if (command == null)
            {
                Console.WriteLine($"Unknown command: {(args.Length > 0 ? args[0] : string.Empty)}");
                return 1;
            }

            DynamicWallpaperClient.Instance.Initialize();
            // the connection in stubs/ stands for the app at the other end: it needs no opening, and a message
            // sent on it arrives as a request there, answered by the client
            var connection = new AppServiceConnection();
            connection.RequestReceived += DynamicWallpaperClient.Instance.HandleConnectionRequestReceived;

            // The field is read as a static string. A missing second argument is sent as an empty
            // value.
            ValueSet request = PayloadHelper.PayloadCreator((string)command.GetValue(null), args.Length > 1 ? args[1] : string.Empty);
            // Result blocks until the client has answered the request.
            ValueSet reply = connection.SendMessageAsync(request).Result.Message;
            // An empty reply is what a set command, or a request the client cannot serve, gets
            // back.
            if (reply.Count == 0)
            {
                Console.WriteLine("The reply was empty.");
                return 0;
            }

            (string subCommand, string value) = PayloadHelper.PayloadParser(reply);
            Console.WriteLine($"subCommand: {subCommand}");
            Console.WriteLine($"value: {value}");
            return 0;
        }
    }
}
