/*
 * Exits at once if the target program is already installed. Otherwise it drives the manager from a
 * one-second timer on a form that may stay hidden. Each tick asks the manager for its state, runs
 * the matching step, and applies the returned RetControllo to the label, progress bar, tray
 * balloon and visibility. Blocca stops the polling and Esci ends the application.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TDownloadManager
{
	static class Program
	{	[STAThread]
		static void Main()
		{	DownloadManager manager = new DownloadManager(new CSettaggi());
			if (manager.IsProgrammaInstallato())
				return;
			Application.EnableVisualStyles();
			FormDownload form = new FormDownload(manager);
			if (manager.IsStartingVisible())
				form.Show();
			// The message loop is not tied to the form, so ticks go on while the form is hidden;
			// the loop ends through Application.Exit in Termina.
			Application.Run();
		}
	}

	// ----------------------------------
	// CLASSE FormDownload
	// ----------------------------------
	public class FormDownload : Form
	{	private DownloadManager Manager;
		private Label Messaggio = new Label() { Dock = DockStyle.Top, Height = 40 };
		private ProgressBar Barra = new ProgressBar() { Dock = DockStyle.Top };
		private NotifyIcon Icona = new NotifyIcon() { Icon = SystemIcons.Application, Text = "TDownloadManager", Visible = true };
		private Timer Orologio = new Timer() { Interval = 1000 };

		public FormDownload(DownloadManager manager)
		{	Manager = manager;
			Text = "TDownloadManager";
			ClientSize = new Size(420, 70);
			Controls.Add(Barra);
			// Dock Top lays out the last-added control first, so Messaggio sits above Barra;
			// swapping the two adds swaps their positions.
			Controls.Add(Messaggio);
			Orologio.Tick += Controlla;
			Orologio.Start();
		}

		// Se si chiude durante lo scaricamento il file parziale resta per il prossimo avvio
		protected override void OnFormClosed(FormClosedEventArgs e)
		{	Termina();
			base.OnFormClosed(e);
		}

		private void Termina()
		{	Orologio.Stop();
			Manager.BeforeForceExit();
			Icona.Dispose();
			Application.Exit();
		}

		private void Aggiorna(string messaggio, int percentuale)
		{	if (messaggio != null)
				Messaggio.Text = messaggio;
			// A percentage outside the bar's default range of 0 to 100 throws.
			Barra.Value = percentuale;
		}

		private void Controlla(object sender, EventArgs e)
		{	RetControllo rc = null;
			switch (Manager.GetStato())
			{	case StatoDownload.Start:
					Manager.SettaEseguiInRiavvio(true);
					rc = Manager.LanciaScaricamento();
					break;
				case StatoDownload.Downloading:
					rc = Manager.ManageDownloading();
					break;
				case StatoDownload.ZipDownloaded:
					rc = Manager.FastZipUnpack(Aggiorna);
					break;
				case StatoDownload.Completed:
					rc = Manager.EseguiProgrammaScaricato();
					break;
				case StatoDownload.Executed:
					Manager.AzzeraScaricamenti();
					Manager.SettaEseguiInRiavvio(false);
					Termina();
					return;
			}
			Aggiorna(rc.Message, rc.Percentuale);
			if (rc.InBaloon)
				Icona.ShowBalloonTip(3000, Text, rc.Message, ToolTipIcon.Info);
			if (rc.ForzaVisibile)
				Show();
			if (rc.Tipo == TipoRetControllo.Blocca)
				Orologio.Stop();
			else if (rc.Tipo == TipoRetControllo.Esci)
				Termina();
		}
	}
}
