/*
 * Entry point of AdminTasks.exe. /ul updates log settings for each key|enable|path argument, and
 * /uuds sets a usage-data flag from the next two arguments. Any exception, including a missing
 * argument, ends the process with exit code 2.
 */
using System;
using Telvonex.ApplicationTracking;
using Telvonex.LoggerRegistryConfig;

namespace AdminTasks
{
	public class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("Usage");
				Console.WriteLine("AdminTasks /ul <key>|<enable(0/1)>|<logFilePath> [<key>|...]...");
			}
			else
			{
				Console.WriteLine("args " + args[0]);
			}
            
			if (args.Length == 2)
			{
				Console.WriteLine("args next args.Length == 2");
				Console.WriteLine("args next " + args[1]);
			}

			try
			{
				// With no arguments, args[0] throws here and the catch exits with code 2.
				if (args[0] == "/ul")
				{
					Console.WriteLine("/ul");
					for (int i = 1; i < args.Length; ++i)
					{
						// For example, App|1|C:\app.log gives key App, enabled, and path
						// C:\app.log. Entries without exactly three parts are skipped.
						string[] config = args[i].Split('|');
						if (config.Length == 3)
						{
							Console.WriteLine("execute " + config[0] + "|" + config[1] + "|" + config[2]);
							// Any value other than 1 disables logging.
							bool enable = config[1] == "1";
							UpdateLogSettings(config[0].Trim('\"'), enable, config[2].Trim('\"'));
						}
						else
						{
							Console.WriteLine("Invalid configuration format. Expected format: <key>|<enable(0/1)>|<logFilePath>");
						}
					}
				}
				else if (args[0] == "/uuds")
				{
					UsageDataSettings.Set(args[1].Trim('\"'), args[2] == "1");
				}
				else
				{
					Console.WriteLine("NOT /ul");
				}
			}
			catch (Exception)
			{
				Environment.Exit(2);
			}
		}

		private static void UpdateLogSettings(string key, bool enable, string logFilePath)
		{
			Log.Init(key, key);
			// When disabling, the current LogFile path is kept and only the flag changes.
			Log.Settings = new LogSettings(enable ? logFilePath : Log.Settings.LogFile, enable);
		}
	}
}
