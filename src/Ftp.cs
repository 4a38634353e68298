using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace SharpSword
{
	/// <summary>
	/// Downloads files from an FTP server.
	/// </summary>
	public interface IFtp
	{
		void DownloadFile(string url, string localPath);
		IEnumerable<string> GetFiles(string url);
	}

	/// <summary>
	/// FTP client on the framework's own FtpWebRequest and WebClient.
	/// </summary>
	public class Ftp : IFtp
	{
		public void DownloadFile(string url, string localPath)
		{
			using (var client = new WebClient())
			{
				client.DownloadFile(url, localPath);
			}
		}

		/// <summary>
		/// Gives the names of the files in an FTP directory.
		/// </summary>
		public IEnumerable<string> GetFiles(string url)
		{
			var request = (FtpWebRequest)WebRequest.Create(url);
			request.Method = WebRequestMethods.Ftp.ListDirectory;
			using (var response = request.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			}
		}
	}
}
