/*
 * Reads every appSettings key once, when the object is built, and keeps a count of completed
 * downloads in the current user's registry so that the count survives restarts. FileDaScaricare
 * derives the local file path from the link.
 */
using System;
using System.IO;
using System.Configuration;
using Microsoft.Win32;

namespace TDownloadManager
{
	// ----------------------------------
	// CLASSE CSettaggi: i valori di appSettings in App.config
	// ----------------------------------
	public class CSettaggi
	{	public string LinkDownload = Leggi("LinkDownload");
		/// <summary>
		/// Initializers run at construction, so a missing or malformed key makes the constructor
		/// throw.
		/// </summary>
		public DirectoryInfo FolderDownload = new DirectoryInfo(Leggi("FolderDownload"));
		public string FolderEsploso = Leggi("FolderEsploso");
		public string ExeDaLanciare = Leggi("ExeDaLanciare");
		public bool IsDownloadZip = bool.Parse(Leggi("IsDownloadZip"));
		public bool ControllaVersione = bool.Parse(Leggi("ControllaVersione"));
		public string IDApplicazione = Leggi("IDApplicazione");
		public int Versione_major = int.Parse(Leggi("Versione_major"));
		public int Versione_minor_minima = int.Parse(Leggi("Versione_minor_minima"));
		public int MaxScaricamenti = int.Parse(Leggi("MaxScaricamenti"));
		public bool VisibileDaMutex = bool.Parse(Leggi("VisibileDaMutex"));

		private const string ChiaveRegistro = @"Software\TDownloadManager";

		private static string Leggi(string nome)
		{	return ConfigurationManager.AppSettings[nome];
		}

		public string FileDaScaricare
		{	get { return Path.Combine(FolderDownload.FullName, Path.GetFileName(LinkDownload)); }
		}

		// Scaricamenti completati, contati tra un'esecuzione e l'altra
		public int NumeroScaricamenti
		{	get
			{	using (RegistryKey chiave = Registry.CurrentUser.CreateSubKey(ChiaveRegistro))
					return (int)chiave.GetValue("NumeroScaricamenti", 0);
			}
		}

		/// <summary>
		/// Reads the value and then rewrites it; a missing value counts as 0, so the first call
		/// stores 1.
		/// </summary>
		public void IncScaricamenti()
		{	ScriviScaricamenti(NumeroScaricamenti + 1);
		}

		public void AzzeraScaricamenti()
		{	ScriviScaricamenti(0);
		}

		private void ScriviScaricamenti(int numero)
		{	using (RegistryKey chiave = Registry.CurrentUser.CreateSubKey(ChiaveRegistro))
				chiave.SetValue("NumeroScaricamenti", numero);
		}
	}
}
