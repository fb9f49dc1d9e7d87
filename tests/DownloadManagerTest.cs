/*
 * xUnit tests that run DownloadManager against a temporary folder, a local HTTP server and the
 * real registry. xUnit builds a new instance for each test, so every test gets its own folder and
 * a reset counter, and Dispose deletes the folder. Scarica steps through the download states as
 * the form's timer does, but polls every 50 ms.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;
using TDownloadManager;
using Xunit;

public class DownloadManagerTest : IDisposable
{	private static byte[] Contenuto = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
	private string Cartella = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	private DownloadManager Manager = new DownloadManager(new CSettaggi());
	private CSettaggi Settaggi { get { return Manager.Settaggi; } }

	public DownloadManagerTest()
	{	Settaggi.FolderDownload = new DirectoryInfo(Path.Combine(Cartella, "Download"));
		Settaggi.FolderEsploso = Path.Combine(Cartella, "Programma");
		Settaggi.ExeDaLanciare = Path.Combine(Settaggi.FolderEsploso, "attesa");
		Settaggi.FolderDownload.Create();
		// The counter lives in the registry and outlives earlier runs and tests.
		Manager.AzzeraScaricamenti();
	}

	public void Dispose()
	{	Directory.Delete(Cartella, true);
	}

	// Serve Contenuto su /Programma.zip, da Range se chiesto; altrimenti 404
	private static string Servi()
	{	TcpListener libera = new TcpListener(IPAddress.Loopback, 0);
		libera.Start();
		string url = "http://127.0.0.1:" + ((IPEndPoint)libera.LocalEndpoint).Port + "/";
		libera.Stop();
		HttpListener server = new HttpListener();
		server.Prefixes.Add(url);
		server.Start();
		new Thread(() =>
		{	while (true)
			{	HttpListenerContext c = server.GetContext();
				string range = c.Request.Headers["Range"];
				// A header of bytes=1000- becomes 1000 once the six-character prefix and the
				// trailing dash are dropped, so the reply is 206 with Contenuto from offset 1000.
				int da = (range == null) ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
				c.Response.StatusCode = (c.Request.Url.AbsolutePath != "/Programma.zip") ? 404 : (da > 0) ? 206 : 200;
				if (c.Response.StatusCode != 404)
					c.Response.OutputStream.Write(Contenuto, da, Contenuto.Length - da);
				c.Response.Close();
			}
		}) { IsBackground = true }.Start();
		return url;
	}

	private RetControllo Scarica()
	{	Assert.Equal(TipoRetControllo.Continua, Manager.LanciaScaricamento().Tipo);
		RetControllo rc;
		do
		{	Thread.Sleep(50);
			rc = Manager.ManageDownloading();
		} while (Manager.GetStato() == StatoDownload.Downloading);
		return rc;
	}

	[Fact]
	public void ScaricaDalParzialeEContaGliScaricamenti()
	{	Settaggi.LinkDownload = Servi() + "Programma.zip";
		Settaggi.MaxScaricamenti = 1;
		byte[] parziale = Enumerable.Repeat((byte)7, 1000).ToArray();
		// The manager is expected to resume from this .tpartial file; the check below expects its
		// 1000 sevens to be kept and followed by the rest of Contenuto.
		File.WriteAllBytes(Settaggi.FileDaScaricare + ".tpartial", parziale);
		Assert.Equal("Download Completed", Scarica().Message);
		Assert.Equal(parziale.Concat(Contenuto.Skip(1000)), File.ReadAllBytes(Settaggi.FileDaScaricare));
		Assert.Equal(1, Settaggi.NumeroScaricamenti);
		// With MaxScaricamenti at 1, the count has now reached the limit, so another launch is
		// expected to block.
		Assert.Equal(TipoRetControllo.Blocca, Manager.LanciaScaricamento().Tipo);
		Manager.AzzeraScaricamenti();
		Assert.Equal(0, Settaggi.NumeroScaricamenti);
	}

	[Fact]
	public void ScaricamentoFallito()
	{	Settaggi.LinkDownload = Servi() + "Manca.zip";
		RetControllo rc = Scarica();
		Assert.Equal(TipoRetControllo.Blocca, rc.Tipo);
		Assert.Equal("Download failed", rc.Message);
	}

	[Fact]
	public void ScompattaLoZip()
	{	string sorgente = Directory.CreateDirectory(Path.Combine(Cartella, "Sorgente")).FullName;
		File.WriteAllBytes(Path.Combine(sorgente, "attesa"), Contenuto);
		// Writes the zip straight to the download path with no download; its only entry is attesa.
		new FastZip().CreateZip(Settaggi.FileDaScaricare, sorgente, false, null);
		Assert.Equal(StatoDownload.ZipDownloaded, Manager.GetStato());
		int percento = 0;
		Assert.Equal(TipoRetControllo.Continua, Manager.FastZipUnpack((messaggio, percentuale) => percento = percentuale).Tipo);
		Assert.Equal(Contenuto, File.ReadAllBytes(Settaggi.ExeDaLanciare));
		Assert.Equal(100, percento);
		Assert.Equal(StatoDownload.Completed, Manager.GetStato());

		File.WriteAllText(Settaggi.FileDaScaricare, "non e' uno zip");
		// Text that is not a zip is expected to make unpacking block rather than throw.
		Assert.Equal(TipoRetControllo.Blocca, new DownloadManager(Settaggi).FastZipUnpack((messaggio, percentuale) => { }).Tipo);
	}

	[Fact]
	public void EseguiIlProgrammaScaricato()
	{	Directory.CreateDirectory(Settaggi.FolderEsploso);
		File.Copy("/bin/sleep", Settaggi.ExeDaLanciare);
		// The test expects three Continua results and then Esci; starting the copy with a 5-second
		// argument is then expected to make GetStato report Executed.
		for (int i = 0; i < 3; i++)
			Assert.Equal(TipoRetControllo.Continua, Manager.EseguiProgrammaScaricato().Tipo);
		Assert.Equal(TipoRetControllo.Esci, Manager.EseguiProgrammaScaricato().Tipo);
		using (Process programma = Process.Start(Settaggi.ExeDaLanciare, "5"))
		{	Assert.Equal(StatoDownload.Executed, Manager.GetStato());
			programma.Kill();
		}
	}

	[Fact]
	public void ProgrammaInstallatoSecondoLaVersione()
	{	Settaggi.IDApplicazione = "ProvaTDownloadManager";
		// Writes under HKEY_LOCAL_MACHINE, so this test needs rights to that hive.
		using (RegistryKey chiave = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ProvaTDownloadManager"))
			chiave.SetValue("DisplayVersion", "2.3");
		Settaggi.Versione_major = 2;
		Settaggi.Versione_minor_minima = 3;
		Assert.True(Manager.IsProgrammaInstallato());
		Settaggi.Versione_minor_minima = 4;
		Assert.False(Manager.IsProgrammaInstallato());
	}

	[Fact]
	public void EseguiInRiavvio()
	{	string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
		Manager.SettaEseguiInRiavvio(true);
		// Expects a Run value named Programma.zip that holds the quoted executable path; after
		// clearing, GetValue falls back to null.
		Assert.Equal("\"" + Application.ExecutablePath + "\"", Registry.GetValue(run, "Programma.zip", null));
		Manager.SettaEseguiInRiavvio(false);
		Assert.Null(Registry.GetValue(run, "Programma.zip", null));
	}
}
