namespace libHealth {
	using System;
	using System.IO;
	using System.IO.Compression;
	using System.Text;

	/// <summary>
	/// GZip output stream whose header carries the original file name (RFC 1952 FNAME).
	/// </summary>
	public class CGZipStream : Stream {
		private static readonly uint[] m_rgnCrcTable = MakeCrcTable();

		private Stream m_sOutput;
		private bool m_fLeaveOpen;
		private DeflateStream m_dsDeflate;
		private uint m_nCrc = 0xFFFFFFFF;
		private uint m_nSize;

		public CGZipStream(Stream output, string sName, bool leaveOpen)
		{
			m_sOutput = output;
			m_fLeaveOpen = leaveOpen;

			// ID1 ID2 CM=deflate FLG=FNAME MTIME XFL OS=unknown, then the zero-terminated name
			byte[] rgbName = Encoding.GetEncoding("ISO-8859-1").GetBytes(sName);
			byte[] rgbTime = BitConverter.GetBytes((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
			m_sOutput.Write(new byte[] { 0x1F, 0x8B, 8, 0x08 }, 0, 4);
			m_sOutput.Write(rgbTime, 0, 4);
			m_sOutput.Write(new byte[] { 0, 0xFF }, 0, 2);
			m_sOutput.Write(rgbName, 0, rgbName.Length);
			m_sOutput.WriteByte(0);

			m_dsDeflate = new DeflateStream(m_sOutput, CompressionMode.Compress, true);
		}

		private static uint[] MakeCrcTable()
		{
			uint[] rgnTable = new uint[256];
			for (uint n = 0; n < 256; n++) {
				uint c = n;
				for (int k = 0; k < 8; k++) {
					c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
				}
				rgnTable[n] = c;
			}
			return rgnTable;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++) {
				m_nCrc = m_rgnCrcTable[(m_nCrc ^ buffer[i]) & 0xFF] ^ (m_nCrc >> 8);
			}
			m_nSize += (uint)count;
			m_dsDeflate.Write(buffer, offset, count);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_dsDeflate != null) {
				m_dsDeflate.Dispose();
				m_dsDeflate = null;
				m_sOutput.Write(BitConverter.GetBytes(m_nCrc ^ 0xFFFFFFFF), 0, 4);
				m_sOutput.Write(BitConverter.GetBytes(m_nSize), 0, 4);
				m_sOutput.Flush();
				if (!m_fLeaveOpen) {
					m_sOutput.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Copy the whole of src into dst.
		/// </summary>
		public static void CopyStream(Stream dst, Stream src)
		{
			byte[] rgbBuf = new byte[32768];
			int nRead;
			while ((nRead = src.Read(rgbBuf, 0, rgbBuf.Length)) > 0) {
				dst.Write(rgbBuf, 0, nRead);
			}
		}

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override void Flush() { m_dsDeflate.Flush(); }
		public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
