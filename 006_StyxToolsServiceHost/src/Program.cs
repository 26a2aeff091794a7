using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Diagnostics;
using Styx.Configuration;

namespace Styx.Tools.ServiceHost
{
	class Program
	{
		#region static methods

		static void Main(string[] args)
		{
			//  server version
			Assembly asm = Assembly.GetCallingAssembly();

			object[] attrib = asm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
			string strCopyright =
				(attrib == null) || (attrib.Length == 0)
				? ""
				: ((AssemblyCopyrightAttribute)attrib[0]).Copyright;

			Version ver = asm.GetName().Version;

			Console.WriteLine(String.Format("Service Host {0} {1}", ver, strCopyright));
			Console.WriteLine();

			//  PID
			Console.WriteLine("Process Id: {0}", Process.GetCurrentProcess().Id);
			Console.WriteLine();

			// Lowercasing lets the switch patterns below match "/Config:" or "-HELP" as well.
			string cmdLine = Environment.CommandLine.ToLower();

			//  help
			Regex regex = new Regex(@"(/|-)help");
			Match match = regex.Match(cmdLine);

			if (match.Success)
			{
				PrintCmdLineHelp();
				return;
			}

			//  config file
			regex = new Regex(@"(?<=((/|-)config:\s*))((""[\w\s\d\x2e\\:_-]+"")|([\w\d\x2e\\:_-]+(?=\s*)))");
			match = regex.Match(cmdLine);

			if (!match.Success)
			{
				Console.WriteLine();
				Console.WriteLine("/config parameter is missing.");
				Console.WriteLine();

				PrintCmdLineHelp();
				return;
			}

			//  commands
			Queue<string> commands = new Queue<string>();

			// This uses the same pattern as the config switch, keyed on "command:". For example,
			// "/command: objects /command: state" yields "objects" and then "state".
			regex = new Regex(@"(?<=((/|-)command:\s*))((""[\w\s\d\x2e\\:_-]+"")|([\w\d\x2e\\:_-]+(?=\s*)))");
			MatchCollection matches = regex.Matches(cmdLine);

			foreach (Match m in matches)
			{
				// The match positions come from the lowercased copy but are applied to the
				// unlowercased command line, so the command keeps its typed case. Surrounding
				// quotes are then trimmed.
				commands.Enqueue(Environment.CommandLine.Substring(m.Index, m.Length).Trim(new char[] { '"' }));
			}

			//  loading configuration file
			try
			{
			    Console.WriteLine("Config loading...");

				ConfigurationManager.LoadConfiguration();

				Console.WriteLine("Config loaded successfully");
				Console.WriteLine();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Can't load configuration");
				Console.WriteLine(ex.ToString());
				Console.WriteLine();

				return;
			}

			//  executing in console
			for (;;)
			{
				string cmd;

				// Commands from the command line run first, in the order given, and are echoed
				// after a prompt. Only when the queue is empty does the loop read from the
				// console.
				if (commands.Count == 0)
				{
					Console.Write(">");
					cmd = Console.ReadLine();
				}
				else
				{
					cmd = commands.Dequeue();
					Console.WriteLine(">{0}", cmd);
				}

				// ReadLine returns null at end of input, which also ends the loop. Comparing
				// uppercased text makes every command case-insensitive.
				if (cmd == null || cmd.ToUpper() == "EXIT")
				{
					// Leaving the loop falls through to the StateManager.Stop cleanup.
					break;
				}
				else if (cmd.ToUpper() == "HELP")
				{
					PrintHelp();
				}
				else if (cmd.ToUpper() == "START")
				{
					// An exception from a state change is printed and the loop keeps running. The
					// same applies to stop, pause and resume.
					try
					{
					    StateManager.Start();
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.ToString());
					}
				}
				else if (cmd.ToUpper() == "STOP")
				{
				    try
				    {
				        StateManager.Stop();
				    }
				    catch (Exception ex)
				    {
				        Console.WriteLine(ex.ToString());
				    }
				}
				else if (cmd.ToUpper() == "PAUSE")
				{
				    try
				    {
				        StateManager.Pause();
				    }
				    catch (Exception ex)
				    {
				        Console.WriteLine(ex.ToString());
				    }
				}
				else if (cmd.ToUpper() == "RESUME")
				{
				    try
				    {
				        StateManager.Resume();
				    }
				    catch (Exception ex)
				    {
				        Console.WriteLine(ex.ToString());
				    }
				}
				else if (cmd.ToUpper() == "STATE")
				{
				    Console.WriteLine("State: {0}", StateManager.State);
				}
				else if (cmd.ToUpper() == "OBJECTS")
				{
					// The map goes from an object name to its registered type.
					Dictionary<string, Type> objects = ObjectManager.Objects;

					Console.WriteLine("Objects ({0}):", objects.Count);
					foreach(KeyValuePair<string, Type> pair in ObjectManager.Objects)
					{
					    Console.WriteLine("Object name='{0}', type='{1}'", pair.Key, pair.Value.FullName);
					}
				}
                else if (cmd.ToUpper() == "SERIALIZATION")
                {
                    Console.WriteLine("Serialization:");
                    Console.WriteLine("{");
                    Console.WriteLine("  Byte Order: {0}", SerializationContext.Current.ByteOrder);
                    Console.WriteLine("  Allow Null Values: {0}", SerializationContext.Current.AllowNullValues);
                    Console.WriteLine("  Encoding: {0}", SerializationContext.Current.Encoding.EncodingName);
                    Console.WriteLine("  Uuid Form: {0}", SerializationContext.Current.UuidForm);
                    Console.WriteLine("}");
                }
                else
                {
				    Console.WriteLine("*** Unknown command ***");
				}
			}

            // Cleanup
            StateManager.Stop();
		}

        /// <summary>
        /// Prints the usage line for the config and command switches.
        /// </summary>
        static void PrintCmdLineHelp()
        {
            Console.WriteLine("using:");
            Console.WriteLine("ServiceHost.exe /config:<ConfigFile> [/command:<command1> [/command:<command2>] ...]");
            Console.WriteLine();
            Console.WriteLine("where:");
            Console.WriteLine("      ConfigFile   - Configuration File");
            Console.WriteLine("      commandN     - Command which will be executed when app is started.");
            Console.WriteLine("                     Commands will be executed in the same orer they are presented in the command line.");
            Console.WriteLine();
            Console.WriteLine("Example:");
            Console.WriteLine();
            Console.WriteLine("ServiceHost.exe /config:server_config.xml /command: objects /command: state /command: start /command: state");
        }

		/// <summary>
		/// Lists the console commands that the loop in Main accepts.
		/// </summary>
		static void PrintHelp()
		{
			Console.WriteLine();
			Console.WriteLine(" *** Commands *** ");
			Console.WriteLine();

			Console.WriteLine("help - prints this help");
			Console.WriteLine("exit - closes the application");
			Console.WriteLine("start - starts the host");
			Console.WriteLine("stop - stops the host");
			Console.WriteLine("pause - pauses the host");
			Console.WriteLine("resume - resumes the host");
			Console.WriteLine("state - prints host's state");

			Console.WriteLine("objects - shows the list of global objects");

			Console.WriteLine("serialization - shows the current settings of serialization");

			Console.WriteLine();
		}

        #endregion
    }
}
