// Stand-in for Photomatix Pro, a separate Windows program and renderer that is not rebuilt here.
// Started with -fromClient, it serves the named pipe PhotomatixAutomation, one command a line, one answer a line:
//   Set <name> <value>              keeps the value; answers OK
//   ToneMap <file>\u0001<file>...   answers OK when every file exists, else "File not found: <file>"
//   WaitEvent ToneMapping Save      plays a user who saves: copies the first file to OutputFileName (it merges nothing),
//                                   answers OK, and ends when CloseOnSave is true; with the environment variable
//                                   PHOTOMATIXPRO_CANCEL set it plays a user who closes without saving: answers CANCEL
//   Quit                            ends it
// Anything else, or a command that fails, is answered with the error text.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace PhotomatixPro
{
	static class Program
	{
		static void Main(string[] argArgs)
		{
			if (!argArgs.Contains("-fromClient"))
				return;
			Dictionary<string, string> settings = new Dictionary<string, string>();
			string[] files = null;
			using (NamedPipeServerStream pipe = new NamedPipeServerStream("PhotomatixAutomation"))
			{
				pipe.WaitForConnection();
				StreamReader reader = new StreamReader(pipe);
				StreamWriter writer = new StreamWriter(pipe) { AutoFlush = true };
				string line;
				while (((line = reader.ReadLine()) != null) && (line != "Quit"))
				{
					string[] words = line.Split(new char[] { ' ' }, 3);
					string answer = "OK";
					try
					{
						if ((words[0] == "Set") && (words.Length == 3))
							settings[words[1]] = words[2];
						else if (words[0] == "ToneMap")
						{
							files = line.Substring(words[0].Length + 1).Split('\u0001');
							string missing = files.FirstOrDefault(f => !File.Exists(f));
							if (missing != null)
								answer = "File not found: " + missing;
						}
						else if ((line == "WaitEvent ToneMapping Save") && (files != null))
						{
							if (Environment.GetEnvironmentVariable("PHOTOMATIXPRO_CANCEL") != null)
								answer = "CANCEL";
							else
								File.Copy(files[0], settings["OutputFileName"]);
						}
						else
							answer = "Unknown command: " + line;
					}
					catch (Exception ex)
					{
						answer = ex.Message;
					}
					writer.WriteLine(answer);
					if ((answer == "OK") && (words[0] == "WaitEvent") && settings.ContainsKey("CloseOnSave") && bool.Parse(settings["CloseOnSave"]))
						return;
				}
			}
		}
	}
}
