using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace RestartSync
{
    /// <summary>
    /// Started by UpdateContextForRestart as "-p pid -a app -i installer -c sha": waits for the
    /// process pid to end, checks the installer against its SHA-256, runs it, then starts the app
    /// again.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }

            if (!options.ContainsKey("-p") || !options.ContainsKey("-a") || !options.ContainsKey("-i") || !options.ContainsKey("-c"))
            {
                Console.Error.WriteLine("usage: RestartSync -p <process id> -a <app> -i <installer> -c <installer SHA-256>");
                return 2;
            }

            try
            {
                using (var running = Process.GetProcessById(int.Parse(options["-p"])))
                {
                    running.WaitForExit();
                }
            }
            catch (ArgumentException)
            {
                // The process has already ended.
            }

            using (var sha256 = SHA256.Create())
            {
                var sha = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(options["-i"])));
                if (!sha.Equals(options["-c"], StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine($"The installer {options["-i"]} does not match its hash; nothing was installed.");
                    return 1;
                }
            }

            using (var installer = Process.Start(options["-i"]))
            {
                installer.WaitForExit();
            }

            Process.Start(options["-a"])?.Dispose();
            return 0;
        }
    }
}
