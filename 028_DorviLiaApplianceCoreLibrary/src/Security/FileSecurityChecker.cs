/*
 * Checks that an uploaded file is a text file of the chosen kind by testing size, extension,
 * declared MIME type and content in that order, and returns false at the first failed test.
 */
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Text;

namespace DorviLia.Appliance.Core.Library.Security
{
	public class FileSecurityChecker
	{
		public enum FileType
		{
			Text,
			Csv,
			Json,
			Synergy
		}

		/// <summary>
		/// 31,457,280 bytes; a file of exactly this size still passes.
		/// </summary>
		private const long MaxFileSizeBytes = 30 * 1024 * 1024; // 30 MB
		public static bool IsValidTextFile(IFormFile file, FileType fileType)
		{
			if (file == null)
				return false;

			if (file.Length > MaxFileSizeBytes)
				return false;

			string extensionExpected;
			string[] mimeExpected;

			switch (fileType)
			{
				case FileType.Text:
					extensionExpected = ".txt";
					mimeExpected = ["text/plain"];
					break;
				case FileType.Csv:
					extensionExpected = ".csv";
					mimeExpected = ["text/csv"];
					break;
				case FileType.Json:
					extensionExpected = ".json";
					mimeExpected = ["application/json"];
				break;
				case FileType.Synergy:
					extensionExpected = ".synergy";
					mimeExpected = ["application/octet-stream","text/plain"];
					break;
				default:
					return false;
			}

			// Extension-validering
			string extension = Path.GetExtension(file.FileName?.Replace('\0', '_'));
			// Null characters in the name become '_' before the extension is taken, and case is
			// ignored, so "report.CSV" passes as Csv.
			if (!extensionExpected.Equals(extension, StringComparison.OrdinalIgnoreCase))
				return false;

			// MIME-validering
			string mime = file.ContentType;
			// The client-declared type must equal one listed entry apart from case; Synergy
			// accepts two entries.
			if (!Array.Exists(mimeExpected, mt => mt.Equals(mime, StringComparison.OrdinalIgnoreCase)))
				return false;

			// Inne innehåll: kolla bytes
			using (Stream stream = file.OpenReadStream())
			{
				// The whole file is buffered in memory, which the size check above bounds.
				byte[] bytes;
				using (MemoryStream ms = new MemoryStream())
				{
					stream.CopyTo(ms);
					bytes = ms.ToArray();
				}

				// Förbjud binär (null-bytes)
				if (Array.IndexOf(bytes, (byte) 0) >= 0)
					return false;

				// Försök läsa som UTF-8
				var decoded = Encoding.UTF8.GetString(bytes);
				// A zero-length file decodes to an empty string and is rejected here.
				if (string.IsNullOrEmpty(decoded))
					return false;
			}

			return true;
		}
		
		
	}
}
