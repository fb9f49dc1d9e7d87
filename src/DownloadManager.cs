/*
 * Drives a download, unzip and launch sequence for a program whose paths, links and limits come
 * from CSettaggi. A caller polls GetStato to learn the phase, then calls LanciaScaricamento,
 * ManageDownloading repeatedly, FastZipUnpack when the download is a zip, and
 * EseguiProgrammaScaricato. Each step returns a RetControllo saying whether to continue, block or
 * exit. The active downloader and extractor objects double as state flags, so setting them to null
 * moves GetStato on to the next phase. ManageDownloading, FastZipUnpack and
 * EseguiProgrammaScaricato throw if called before their preconditions hold.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using scavenger;

namespace TDownloadManager
{
	public enum StatoDownload
	{	Start,
		Downloading,
		ZipDownloaded,
		Completed,
		Executed
	};

    public class DownloadManager
    {
        /// <summary>
        /// Non-null only while a transfer is in progress; this reference is what IsDownloading
        /// reports.
        /// </summary>
        private ScavengerDownload ScavengerDownloadAttivo = null;
        private bool IsDownloading { get { return (ScavengerDownloadAttivo != null); } }

        /// <summary>
        /// Counts launch attempts made by EseguiProgrammaScaricato.
        /// </summary>
        private int ContaEsecuzioni = 0;

        /// <summary>
        /// Non-null while extraction runs; cleared by the CompletedFile handler or on error.
        /// </summary>
        private FastZip FastZipAttuale = null;
        private bool IsUnzipping { get { return (FastZipAttuale != null); } }

        private string MessageZip;
        private int PercentualeZip = 0;
        public CSettaggi Settaggi;

        /// <summary>
        /// Total uncompressed size of all entries, used to turn per-file progress into an overall
        /// percentage.
        /// </summary>
        private long TotSize = 0;
        private string PrecFile;
        private long PrecSize = 0;
        private long PrecTarget = 0;

        // ---------------------------------------------------------------------
        public DownloadManager(CSettaggi settaggi)
        {	Settaggi = settaggi;
        }

        public void SettaEseguiInRiavvio(bool setta)
        {   UtiDownload.SettaEseguiInRiavvio(setta, Path.GetFileName(Settaggi.LinkDownload));
        }

        public bool IsStartingVisible()
        {   return (Settaggi.VisibileDaMutex);
        }

        // ---------------------------------------------------------------------
        public StatoDownload GetStato()
        {	if (UtiDownload.IsProcessRunning(Path.GetFileName(Settaggi.ExeDaLanciare)))
				return StatoDownload.Executed;
			// Checks run from the latest phase to the earliest, so the first match wins: a running
			// process beats an existing exe, and the exe only counts as Completed once extraction
			// is not in progress.
			if (!IsUnzipping && File.Exists(Settaggi.ExeDaLanciare))
				return StatoDownload.Completed;
			if (Settaggi.IsDownloadZip && File.Exists(Settaggi.FileDaScaricare))
				return StatoDownload.ZipDownloaded;
			if (IsDownloading)
                return StatoDownload.Downloading;
            return StatoDownload.Start;
        }


        // ----------------------------------------------------------------------
        public bool IsProgrammaInstallato()
		{	string versionstr;
			if (Settaggi.ControllaVersione && UtiDownload.IsVersioneInstallata(Settaggi.IDApplicazione, Settaggi.Versione_major,
						Settaggi.Versione_minor_minima, out versionstr))
				return true;
			return false;
		}

		// ----------------------------------------------------------------------
		public void AzzeraScaricamenti()
		{	Settaggi.AzzeraScaricamenti();
		}

		// ----------------------------------------------------------------------
		public RetControllo LanciaScaricamento()
		{	if (Settaggi.NumeroScaricamenti >= Settaggi.MaxScaricamenti) // Alzare MaxScaricamenti per evitare errori bloccanti
				return (new RetControllo(TipoRetControllo.Blocca)
				{	Message = "Problems in downloading. Please contact Jaldator technical assistance" });

			if (!Settaggi.FolderDownload.Exists)
				Settaggi.FolderDownload.Create();
			
			ScavengerDownloadAttivo = new ScavengerDownload(new Uri(Settaggi.LinkDownload),
					Settaggi.FileDaScaricare + ".tpartial");
            ScavengerDownloadAttivo.Resume();
			return (new RetControllo(TipoRetControllo.Continua)
			{	Message = "Begin downloading...", InBaloon = true });
		}

		// ------------------------------------------------------------------
		public RetControllo ManageDownloading()
		{	if (ScavengerDownloadAttivo == null)
				throw new Exception("Errore di flusso download");

			// On completion the active download is dropped first, so IsDownloading turns false,
			// and the download counter rises whether or not the rename succeeds.
			if (ScavengerDownloadAttivo.Status == DownloadStatusEnum.Completed)
			{	ScavengerDownloadAttivo = null;
				Settaggi.IncScaricamenti();
				string filename = Path.GetFileName(Settaggi.LinkDownload);
				string FilePartial = Path.Combine(Settaggi.FolderDownload.FullName, filename + ".tpartial");
				string FileCompleto = Path.Combine(Settaggi.FolderDownload.FullName, filename);
				// The partial file is renamed to the link's file name; if it is missing, the step
				// blocks.
				if (File.Exists(FilePartial))
				{	File.Move(FilePartial, FileCompleto);
					return (new RetControllo(TipoRetControllo.Continua)
					{	Message = "Download Completed", InBaloon = true });
				}
				else
					return (new RetControllo(TipoRetControllo.Blocca)
					{	Message = "Download failed", InBaloon = true });
			}


            if (ScavengerDownloadAttivo.Status == DownloadStatusEnum.Running)
			{	long size = ScavengerDownloadAttivo.Size;
                long sizeData = ScavengerDownloadAttivo.SizeInKB;

				long read = ScavengerDownloadAttivo.BytesRead;
                double speedkbps = ScavengerDownloadAttivo.SpeedKBpSec;
                // Guarded against a zero size; e.g. read 512 of size 2048 gives 25.
                float Percentuale = (size == 0) ? 0 : ((float)read / size) * 100;
				// sizeData is in KB and read/1024.0 converts bytes to KB, so the KB left divided
				// by KB/s gives seconds, then /60 minutes; e.g. 2048 KB total, 1024 KB read, 512
				// KB/s gives 2 s.
				TimeSpan estimatedTime = TimeSpan.FromMinutes(speedkbps == 0 ? 0 : ((sizeData - read / 1024.0) / speedkbps / 60));
				return (new RetControllo(TipoRetControllo.Continua)
				{	Message = string.Format("{0} MB / {1:F2}  Time remaining {2:hh\\hmm\\mss}  Speed {3:F2} KB/sec",
						Math.Round(((double)read / 1024 / 1024), 2),
						sizeData / 1024.0, estimatedTime, speedkbps),
					InBaloon = false,
                    Percentuale = Convert.ToInt32(Percentuale) });
            }
            // Any other status yields a bare Continua with no message.
            return (new RetControllo(TipoRetControllo.Continua));
        }

        // ------------------------------------------------------------------
        public RetControllo FastZipUnpack(Action<string, int> updater)
        {	if (!Settaggi.IsDownloadZip || !File.Exists(Settaggi.FileDaScaricare))
				throw new Exception("Errore di flusso unzip");
			// A repeated call while extracting reports the last progress instead of starting
			// again.
			if(IsUnzipping)
			{	return (new RetControllo(TipoRetControllo.Continua)
				{	Message = MessageZip, Percentuale = PercentualeZip });
				}
			try
			{	FastZipEvents eventi = new FastZipEvents();
				eventi.Progress = (object sender, ProgressEventArgs e) =>
				{	MessageZip = String.Format("Please Wait. Decompressing {0} [ {1:0}% ]", e.Name, e.PercentComplete);
					PercentualeZip = Convert.ToInt32(e.PercentComplete);
					// Start->   E' un hack perche' Processed e' riferito al file corrente
					// invece noi abbiamo tutti i file da processare.
					if(PrecFile != e.Name)
					{	PrecFile = e.Name;
						PrecSize += PrecTarget;
					}
					PrecTarget = e.Target;
					// Overall percent: e.g. entries of 100 and 300 bytes give TotSize 400; at 150
					// bytes into the second, PrecSize is 100, so 100*250/400 = 62. Max guards an
					// empty archive.
					int percentuale = Convert.ToInt32((100L * (e.Processed + PrecSize)) / Math.Max(TotSize, 1));
					// Fine Hack
					updater.Invoke(MessageZip, percentuale);
				};
				// Clearing FastZipAttuale here ends IsUnzipping, which lets GetStato report
				// Completed.
				eventi.CompletedFile = (object obj, ScanEventArgs e) =>
				{	FastZipAttuale = null;
				};


				// Sums uncompressed entry sizes before extraction so the progress handler has a
				// denominator.
				TotSize = 0;
				using (ZipFile zip = new ZipFile(Settaggi.FileDaScaricare))
					foreach (ZipEntry voce in zip)
						TotSize += voce.Size;
				PrecFile = "";
				PrecSize = 0;

				// Progress events fire at most once per second.
				eventi.ProgressInterval = TimeSpan.FromSeconds(1.0);
				FastZipAttuale = new FastZip(eventi);
				FastZipAttuale.ExtractZip(Settaggi.FileDaScaricare, Settaggi.FolderEsploso, null);
				return (new RetControllo(TipoRetControllo.Continua)
				{Message = "Unzipping files", InBaloon = true });
			}
			catch (Exception ex)
			{	FastZipAttuale = null;
				return (new RetControllo(TipoRetControllo.Blocca)
				{	Message = "Error unzipping " + ex.Message });
			}

		}

		// ------------------------------------------------------------------
		public RetControllo EseguiProgrammaScaricato()
		{	if (!File.Exists(Settaggi.ExeDaLanciare))
				throw new Exception("Errore di flusso esegui");

			// Post-increment lets the counts 0, 1 and 2 launch, so the fourth call returns Esci.
			if (ContaEsecuzioni++ > 2)
              return (new RetControllo(TipoRetControllo.Esci)
					{Message = "Esauriti tentativi"});
			Process.Start(Settaggi.ExeDaLanciare);
			return (new RetControllo(TipoRetControllo.Continua)
            {   Message = "Esecuzione applicazione", ForzaVisibile = true});
		}

		// Usato nelle esecuzioni in background
		public void BeforeForceExit()
		{	if(ScavengerDownloadAttivo != null)
			{	ScavengerDownloadAttivo.Stop();
				// Stopped and dropped so a forced exit leaves no transfer running and
				// IsDownloading is false.
				ScavengerDownloadAttivo = null;
			}
		}
	}
}
