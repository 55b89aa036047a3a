using Microsoft.Owin.Hosting;
using System;
using System.Diagnostics;
using System.Reflection;

namespace SwingCameraZalrelor.Host
{
	public static class Server
	{
		private static readonly string URL = "http://localhost";
		private static readonly uint PORT = 9108;

		public static void Start()
		{
			using (WebApp.Start<Startup>($"{URL}:{PORT}"))
			{
				var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

				Logger.Log($"The application was started");
				Logger.Log($"Servidor local en iniciado {URL}:{PORT}. version: {version}");
				// Blocks until a console line is read; the server then stops when the using block
				// disposes it.
				Console.ReadLine();
			}
		}
	}
}
