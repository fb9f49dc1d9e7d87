/*
 * Serves a download cache backed by one fixed local file, whose path Get returns whenever it
 * exists, whatever URI or headers are passed, and which Invalidate deletes.
 */
using System;
using System.IO;
using System.Net;
using FileDownloader;

namespace TDownloadManager
{
    class CacheImpl : IDownloadCache
    {
        String NomeFile;
        public CacheImpl(String nomeFile)
        {
            NomeFile = nomeFile;
        }
        public void Add(Uri uri, string path, WebHeaderCollection headers)
        {

        }

        public string Get(Uri uri, WebHeaderCollection headers)
        {
            if (File.Exists(NomeFile))
                return NomeFile;
            return null;
        }

        /// <summary>
        /// Deleting the file makes every later Get return null until the file exists again,
        /// whatever URI is passed.
        /// </summary>
        public void Invalidate(Uri uri)
        {
            if (File.Exists(NomeFile))
                File.Delete(NomeFile);
        }
    }
}
