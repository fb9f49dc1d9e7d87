// Stand-in for the FileDownloader library, which no registry serves: only the cache interface that CacheImpl implements.
using System;
using System.Net;

namespace FileDownloader
{
	public interface IDownloadCache
	{	void Add(Uri uri, string path, WebHeaderCollection headers);
		string Get(Uri uri, WebHeaderCollection headers);
		void Invalidate(Uri uri);
	}
}
