namespace libHealth {
	using System;
	using System.IO;
	using System.IO.Compression;

	/// <summary>
	/// Compress / Decompress text via GZip.
	/// </summary>
	public class CCompress {

		public bool CompressBytes(ref byte[] rgbBufCompressed, byte[] rgbBufSrc)
		{
			MemoryStream msCompress = new MemoryStream();
			using (GZipStream compressionStream = new GZipStream(msCompress, CompressionMode.Compress, true))
			{
				compressionStream.Write(rgbBufSrc, 0, rgbBufSrc.Length);
			} 
		
			msCompress.Position = 0;    // move to the beginning of the stream
			byte[] compressedBytes = new byte[msCompress.Length];  // prepare the Byte[]-Array
			msCompress.Read(compressedBytes, 0, compressedBytes.Length); // read the stream as Byte[]

			byte[] zippedData = new byte[compressedBytes.Length + 4]; // prepare a new Byte[] with 4 bytes more in size
			System.Buffer.BlockCopy(compressedBytes, 0, zippedData, 4, compressedBytes.Length); // copy the compressed bytes with a 4 byte offset
			System.Buffer.BlockCopy(BitConverter.GetBytes(rgbBufSrc.Length), 0, zippedData, 0, 4); // add the int value (written to the first 4 bytes)

			rgbBufCompressed = zippedData; // return the data

			return true;
		}

		public string Compress(byte[] rgbBuf)
		{
			byte[] bufDeflated = null;
			CompressBytes(ref bufDeflated, rgbBuf);

			return Convert.ToBase64String(bufDeflated);
		}

		public string Compress(string sText)
		{
			byte[] encBytes = System.Text.Encoding.UTF8.GetBytes(sText);
			return Compress(encBytes);
		}
		
		public string Decompress(string compressedText)
		{
			byte[] zippedData = Convert.FromBase64String(compressedText);

			using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
			{
				int bufSize = BitConverter.ToInt32(zippedData, 0);
				ms.Write(zippedData, 4, zippedData.Length - 4);
		 
				var rgbOut = new byte[bufSize];
				ms.Position = 0;
				using (GZipStream gStream = new GZipStream(ms, CompressionMode.Decompress))
				{
					int readOffset = 0;
					int nRead;
					while (readOffset < rgbOut.Length && (nRead = gStream.Read(rgbOut, readOffset, rgbOut.Length - readOffset)) > 0)
					{
						readOffset += nRead;
					}
				}
				return System.Text.Encoding.UTF8.GetString(rgbOut);
			}
		}

		public void DecompressFile(string filePathGZip)
		{
			string sPathDecompressed = filePathGZip + ".decomp.tmp";
			DecompressFile(sPathDecompressed, filePathGZip);
		}

		public void DecompressFile(string sPathDec, string filePathGZip)
		{
			FileStream sourceFile = File.OpenRead(filePathGZip);
			FileStream destFile = null;
			GZipStream fileDecompressor = null; 
			byte[] tempBuffer = new byte[sourceFile.Length];

			try
			{
				destFile = File.Create(sPathDec);
				fileDecompressor = new GZipStream(sourceFile, CompressionMode.Decompress, false);
				int byteRead;
				while ((byteRead = fileDecompressor.Read(tempBuffer, 0, tempBuffer.Length)) > 0)
				{
					destFile.Write(tempBuffer, 0, byteRead);
				}
			}
			catch (Exception /*exc*/)
			{
				// no truncated output is left behind, and the caller learns of the failure
				if (destFile != null) {
					destFile.Close();
					File.Delete(sPathDec);
				}
				throw;
			}
			finally
			{
				sourceFile.Close();
				if (destFile != null) {
					destFile.Close();
				}
				if (fileDecompressor != null) {
					fileDecompressor.Close();
				}
			}
		}

		public void CompressFile(string sPathSrc)
		{
			FileStream sourceFile = File.OpenRead(sPathSrc);			
			FileStream destFile = null;
			GZipStream compressedFile = null;
			
			try
			{
				destFile = File.Create(sPathSrc + @".gzip");
				byte[] rgbBufOrig = new byte[sourceFile.Length];
				sourceFile.Read(rgbBufOrig, 0, rgbBufOrig.Length);

				compressedFile = new GZipStream(destFile, CompressionMode.Compress);
				compressedFile.Write(rgbBufOrig, 0, rgbBufOrig.Length);
				compressedFile.Close();
			}
			catch (Exception /*exc*/)
			{
				// no partial archive is left behind, and the caller learns of the failure
				if (destFile != null) {
					destFile.Close();
					File.Delete(sPathSrc + @".gzip");
				}
				throw;
			}
			finally
			{
				sourceFile.Close();
				if (destFile != null) {
					destFile.Close();
				}
			}			
		}
		
		
	}
}
