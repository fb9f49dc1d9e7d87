// Stand-in for the scavenger download library, which no registry serves: a plain HTTP download
// on a background thread that goes on from a partial file with a Range request.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace scavenger
{
	public enum DownloadStatusEnum
	{	Running,
		Completed
	};

	public class ScavengerDownload
	{	private Uri Url;
		private string Percorso;
		private volatile bool Fermato;
		private long BytesIniziali;
		private DateTime Inizio;

		public DownloadStatusEnum Status { get; private set; }
		public long Size { get; private set; }
		public long SizeInKB { get { return Size / 1024; } }
		public long BytesRead { get; private set; }
		public double SpeedKBpSec
		{	get
			{	double secondi = (DateTime.Now - Inizio).TotalSeconds;
				return (secondi <= 0) ? 0 : (BytesRead - BytesIniziali) / 1024.0 / secondi;
			}
		}

		public ScavengerDownload(Uri url, string path)
		{	Url = url;
			Percorso = path;
		}

		public void Resume()
		{	Fermato = false;
			Status = DownloadStatusEnum.Running;
			new Thread(Scarica) { IsBackground = true }.Start();
		}

		public void Stop()
		{	Fermato = true;
		}

		private void Scarica()
		{	try
			{	long parziale = File.Exists(Percorso) ? new FileInfo(Percorso).Length : 0;
				HttpWebRequest richiesta = (HttpWebRequest)WebRequest.Create(Url);
				if (parziale > 0)
					richiesta.AddRange(parziale);
				using (HttpWebResponse risposta = (HttpWebResponse)richiesta.GetResponse())
				{	bool accoda = (risposta.StatusCode == HttpStatusCode.PartialContent);
					BytesIniziali = BytesRead = accoda ? parziale : 0;
					Size = (risposta.ContentLength < 0) ? 0 : BytesRead + risposta.ContentLength;
					Inizio = DateTime.Now;
					using (Stream ingresso = risposta.GetResponseStream())
					using (FileStream uscita = new FileStream(Percorso, accoda ? FileMode.Append : FileMode.Create))
					{	byte[] buffer = new byte[65536];
						int letti;
						while (!Fermato && (letti = ingresso.Read(buffer, 0, buffer.Length)) > 0)
						{	uscita.Write(buffer, 0, letti);
							BytesRead += letti;
						}
					}
				}
			}
			catch (WebException)
			{
			}
			if (!Fermato)
				Status = DownloadStatusEnum.Completed;
		}
	}
}
