/*
 * Static helpers that look for running processes, check the installed version, and set or clear
 * the current user's Run entry.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TDownloadManager
{
	public static class UtiDownload
	{	public static bool IsProcessRunning(string nome)
		{	return (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(nome)).Length > 0);
		}

		// versione: DisplayVersion del programma installato, null se manca
		public static bool IsVersioneInstallata(string id, int major, int minorMinima, out string versione)
		{	using (RegistryKey chiave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + id))
				versione = (chiave == null) ? null : chiave.GetValue("DisplayVersion") as string;
			if (versione == null)
				return false;
			string[] parti = versione.Split('.');
			int maj, min;
			// Needs at least two dot-separated numeric parts, an equal major and a minor not below
			// the minimum: with major 2 and minimum 3, 2.3 and 2.10 pass, while 3.0 and a bare 2
			// fail.
			return (parti.Length > 1 && int.TryParse(parti[0], out maj) && int.TryParse(parti[1], out min)
					&& maj == major && min >= minorMinima);
		}

		/// <summary>
		/// The path is quoted so that one containing spaces is read as a single command; clearing a
		/// missing value does not throw.
		/// </summary>
		public static void SettaEseguiInRiavvio(bool setta, string nome)
		{	using (RegistryKey chiave = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
			{	if (setta)
					chiave.SetValue(nome, "\"" + Application.ExecutablePath + "\"");
				else
					chiave.DeleteValue(nome, false);
			}
		}
	}
}
