// Stand-in for the handset: the console program. Shows the app's screen as text and reads the user's commands, one a
// line, from the keyboard or a piped file.
using System;
using System.IO;

namespace Handset
{
    static class Program
    {
        static int Main(string[] args)
        {
            string data = Path.Combine(Environment.CurrentDirectory, "phone-data"), servers = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--server") servers = args[i + 1];
            }
            if (servers == null)
            {
                Console.Error.WriteLine("usage: Phone --server http://127.0.0.1:PORT/[,URL2] [--data DIR]\n\nCommands, one a line:\n" + Phone.Help);
                return 2;
            }

            var phone = Phone.Launch(data, servers);
            var screen = Phone.ScreenOut;
            phone.Crashed += ex =>
            {
                screen.WriteLine(phone.Screen() + ex);
                Environment.Exit(1);
            };
            bool echo = Console.IsInputRedirected;
            phone.WaitIdle(TimeSpan.FromSeconds(30));
            screen.WriteLine(phone.Screen());
            string line;
            while (phone.Running && (line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (echo) screen.WriteLine("> " + line);
                if (line == "quit") break;
                try { screen.WriteLine(phone.Do(line)); }
                catch (Exception ex) when (!(ex is OutOfMemoryException)) { screen.WriteLine(ex.Message); }
            }
            phone.Quit();
            return phone.Crash == null ? 0 : 1;
        }
    }
}
