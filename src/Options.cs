/*
 * Turns command-line arguments into Options. Switches match case-insensitively and unknown
 * arguments are ignored. --log consumes the next argument as a path resolved against the current
 * directory and throws ArgumentException when none follows; otherwise the log stays in the temp
 * folder.
 */
using System;
using System.IO;

namespace PreviewMonitorSetup {

internal sealed class Options
{
    public string LogPath = Path.Combine(Path.GetTempPath(), "PreviewMonitor-Setup.log");
    public bool Dev;
    public bool DryRun;
    public bool Update;

    public static Options Parse(string[] args)
    {
        var options = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--dev": options.Dev = true; break;
                case "--dry-run": options.DryRun = true; break;
                case "--update": options.Update = true; break;
                case "--log":
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException("--log needs a file path.");
                    }
                    options.LogPath = Path.GetFullPath(args[++i]);
                    break;
            }
        }
        return options;
    }
}

}
