/*
 * Result record returned by each DownloadManager step: Tipo says exit, block or continue, with
 * message, progress and display flags.
 */
namespace TDownloadManager
{
	public enum TipoRetControllo
	{	Esci,
		Blocca,
		Continua,
	};

    // ----------------------------------
	// CLASSE RetControllo
	// ----------------------------------
	public class RetControllo
	{	public TipoRetControllo Tipo;
		public string Message;
		public bool InBaloon;
		public int Percentuale;
		public bool ForzaVisibile;

		public RetControllo(TipoRetControllo tipo)
		{	Tipo = tipo;
		}
	};
}
