/*
 * Appends timestamped messages to a log file in the temp directory; Init must run before LogWrite,
 * because LogWrite appends to whatever path LogFile holds.
 */
using System;

public class	LogWriter
{
	private string LogFile = string.Empty;

	public void		Init()
	{
		if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			LogFile = Environment.GetEnvironmentVariable("windir") + @"\Temp\galvozo.log"; 
		else
			LogFile = System.IO.Path.GetTempPath() + "galvozo.log";
	}

	public void		LogWrite(string logMessage)
	{
		using (System.IO.StreamWriter w = System.IO.File.AppendText(LogFile))
        	{
			w.WriteLine("{0} {1} - {2}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString(), logMessage);
       		}
	}

}
