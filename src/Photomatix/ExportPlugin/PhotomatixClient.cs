using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace Photomatix.ExportPlugin
{
	// The channel to Photomatix Pro can't be opened, or it broke.
	public class HandleException : Exception
	{
		public HandleException(string argMessage) : base(argMessage)
		{
		}
	}

	// Photomatix Pro answered a command with an error; the message is its answer (CANCEL when the user cancelled).
	public class CommandException : Exception
	{
		public CommandException(string argMessage) : base(argMessage)
		{
		}
	}

	// Starts Photomatix Pro and drives it through its automation pipe: one command a line, one answer a line, OK or the error.
	public class PhotomatixClient : IDisposable
	{
		/// <summary>
		/// Milliseconds: time for a just-started Photomatix Pro to open its pipe.
		/// </summary>
		private const int connectTimeout = 30000;

		private readonly NamedPipeClientStream pipe;
		private StreamReader reader;
		private StreamWriter writer;
		private bool destructorSendsQuit;

		public PhotomatixClient(string argPipeName, string argAppFolder, string argArguments)
		{
			// Only the first command connects, so Photomatix Pro may still be starting when this
			// returns.
			Process.Start(new ProcessStartInfo(Path.GetFullPath(Path.Combine(argAppFolder, "PhotomatixPro.exe")), argArguments) { UseShellExecute = false });
			pipe = new NamedPipeClientStream(".", argPipeName, PipeDirection.InOut);
		}

		public void DoSetCmd(string argName, object argValue, bool argCheckAnswer)
		{
			DoCmd("Set " + argName + " " + argValue, argCheckAnswer);
		}

		public void DoToneMapCmd(List<string> argFiles, bool argCheckAnswer)
		{
			DoCmd("ToneMap " + String.Join("\u0001", argFiles), argCheckAnswer);
		}

		// Blocks until Photomatix Pro answers that the event happened
		public void DoWaitEventCmd(string argEventName, string argAction, bool argCheckAnswer)
		{
			DoCmd("WaitEvent " + argEventName + " " + argAction, argCheckAnswer);
		}

		public void SetDestructorSendsQuit(bool argSendQuit)
		{
			destructorSendsQuit = argSendQuit;
		}

		private void DoCmd(string argCommand, bool argCheckAnswer)
		{
			string answer;
			try
			{
				if (!pipe.IsConnected)
				{
					pipe.Connect(connectTimeout);
					reader = new StreamReader(pipe);
					// AutoFlush sends each command at once; otherwise ReadLine would wait on a
					// command still buffered.
					writer = new StreamWriter(pipe) { AutoFlush = true };
				}
				writer.WriteLine(argCommand);
				answer = reader.ReadLine();
			}
			catch (Exception ex) when ((ex is IOException) || (ex is TimeoutException))
			{
				throw new HandleException(ex.Message);
			}
			if (answer == null)
				throw new HandleException("Photomatix Pro closed the connection");
			// Without the check any answer passes, error text included.
			if (argCheckAnswer && (answer != "OK"))
				throw new CommandException(answer);
		}

		public void Dispose()
		{
			try
			{
				// Quit is sent only over an open connection; a failed write is ignored so the pipe
				// is still disposed.
				if (destructorSendsQuit && pipe.IsConnected)
					writer.WriteLine("Quit");
			}
			catch (IOException)
			{
			}
			pipe.Dispose();
		}
	}
}
