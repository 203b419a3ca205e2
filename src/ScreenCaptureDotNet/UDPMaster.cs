using System;
using System.Threading;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace ScreenCaptureDotNet
{
	/// <summary>
	/// Summary description for UDPMaster.
	/// </summary>
	public class UDPMaster
	{	
		public string mcastGroup;
		public string port;
		public Queue queue;
		public Thread MasterThread;
		public bool flag;
		/// <summary>
		/// Starts signaled, so the thread runs until TerminateMaster is called.
		/// </summary>
		public ManualResetEvent resumeEvent = new ManualResetEvent(true);
		public Socket sock;

		public UDPMaster(string mcastGroup, string port, Queue queue)
		{
			this.mcastGroup=mcastGroup;
			this.queue=queue;
			this.port=port;
			flag=true;
		}

		public void startUDPMaster()
		{
			this.MasterThread=new Thread(new ThreadStart(RecvTh));
			this.MasterThread.Start();
		}
		
		public void TerminateMaster() 
		{
			//la pausa avviene nel ciclo, fuori dal lock della coda
			this.resumeEvent.Reset();
		}
		public void ResumeMaster()
		{
			this.resumeEvent.Set();
		}
		public void StopMaster()
		{
			// The flag is cleared before the socket is closed, so the catch in RecvTh sees the
			// expected exception with flag false and stays quiet.
			flag=false;
			//chiudo il socket: la Receive in attesa si sblocca
			if (sock!=null) sock.Close();
		}
		public void RecvTh()
		{
			//il datagramma UDP più grande: una crop di pochi quadri per lato non arriva tagliata
			int SIZE = 65536;
			sock =  new Socket(AddressFamily.InterNetwork, SocketType.Dgram,
				ProtocolType.Udp);
			try
			{
				IPEndPoint iep = new IPEndPoint(IPAddress.Any, Int32.Parse(port));
				sock.Bind(iep);
				IPAddress group = IPAddress.Parse(mcastGroup);
				// Joins the group on any local interface; without this no multicast datagram
				// reaches the bound port.
				sock.SetSocketOption(SocketOptionLevel.IP,
					SocketOptionName.AddMembership,
					new MulticastOption(group,IPAddress.Any));

				//un solo buffer di ricezione: ogni pacchetto ne è copiato
				byte[] packet_in = new byte[SIZE];
				while(flag) 
				{
					// n is the datagram length. Only those bytes are copied, so each queued array
					// is exactly one datagram.
					int n = sock.Receive(packet_in);
					byte[] packet_out = new byte[n];
					for (int i = 0; i < n; i++)
					{    
						packet_out[i] = packet_in[i];
					}
					// The wait comes after Receive. While paused, one datagram is held here and
					// the later ones wait in the socket.
					resumeEvent.WaitOne();
					lock (queue.SyncRoot)
					{
						queue.Enqueue(packet_out);
					}
				}
			}
			catch (Exception e)
			{
				//la Receive interrotta da StopMaster non è un errore
				if (flag) Console.Error.WriteLine(e.Message);
			}
			sock.Close();
		}
	}
}
