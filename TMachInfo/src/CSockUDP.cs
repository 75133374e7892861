using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace TMachInfo
{
	/// <summary>
	/// UDP socket used to receive requests and send XML responses.
	/// </summary>
	public class CSockUDP
	{
		// Data Members
			public int		m_nReceiveBufferSize = 1024;
			public byte[]	m_rgbDataRx = new byte[1024];
			public int		m_cDataTx;
			public int		m_cDataRx;
			private bool	m_fDebug;
			public static Socket  m_Sock;
			private IAsyncResult m_AsyncResult;

		//--------------------------------------------------------------------------------
		public void SendMsg(string sRespXML, System.Net.EndPoint sendToEP)
		{
			byte[] rgbData  = null;

			try
			{
				rgbData = System.Text.Encoding.UTF8.GetBytes(sRespXML);
				m_Sock.SendTo(rgbData, SocketFlags.None, sendToEP);
			}
			catch (Exception)
			{
			}
		}
			
		public void SetupCallback(System.AsyncCallback pCallback)
		{
			IPEndPoint serverEP = new IPEndPoint(IPAddress.Any, 0);
			EndPoint tempRemoteEP = serverEP;

			// Sign up for notification of the next message recv
			m_AsyncResult = m_Sock.BeginReceiveFrom(
				m_rgbDataRx,
				0,
				m_rgbDataRx.Length,
				SocketFlags.None, 
				ref tempRemoteEP,
				pCallback,
				null);

		}


		//--------------------------------------------------------------------------------
		public void ShutdownSocket()
		{
			m_Sock.Close();
		}

		/// <summary>
		/// CreateAndBindSocket
		/// </summary>
		/// <param name="sAddrBind">string containing IP Address to bind</param>
		/// <param name="nPortBind">int</param>
		/// <returns>
		///		The Socket that has been created and bound
		/// </returns>
		public Socket CreateAndBindSocket(string sAddrBind, int nPortBind)
		{
			m_Sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			IPEndPoint endpointAnySvr = new IPEndPoint(IPAddress.Parse(sAddrBind), nPortBind);

			m_Sock.Bind(endpointAnySvr);
			
			m_Sock.ReceiveBufferSize = m_nReceiveBufferSize;
			// Turn off the socket error raised when a reply gets an ICMP 'port unreachable'
			// (WSAECONNRESET on the next receive).
			// Constants needed to turn off the error
			const int SIO_UDP_CONNRESET       = unchecked((int)0x80000000 | 0x18000000 | 12);
			
			m_Sock.IOControl(SIO_UDP_CONNRESET, new byte[]{Convert.ToByte(false)}, null);

			return m_Sock;
		}
	}
}
