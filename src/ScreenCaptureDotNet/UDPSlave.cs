/*
 * Runs a background thread that drains byte arrays from a shared queue and sends each one as a
 * single UDP datagram to a multicast group and port, adding its length to a Band byte counter.
 * StartUDPSlave launches SendTh on a new thread. TerminateSlave and ResumeSlave pause and resume
 * the loop through resumeEvent, and StopSlave clears flag so the loop ends and the socket closes.
 * A producer elsewhere fills the same queue; both sides reach it only under queue.SyncRoot, and
 * the counter is updated under a lock on the Band object itself.
 */
using System;
using System.Threading;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using DesktopSharing;

namespace ScreenCaptureDotNet
{
	/// <summary>
	/// Summary description for UDPSlave.
	/// </summary>

	
	public class UDPSlave
	{
		public string mcastGroup;
		public string port;
		public int npkts;
		public int interval;
		public Thread SlaveThread;
		public Queue queue;
		public int size;
		public bool flag;
		/// <summary>
		/// Starts signaled so the sender runs at once. After Reset the loop blocks at WaitOne
		/// before taking the queue lock, so a paused sender never holds the lock the producer
		/// needs.
		/// </summary>
		public ManualResetEvent resumeEvent = new ManualResetEvent(true);
		public Band banda;

		public UDPSlave(string mcastGroup, string port, Queue queue, int size, Band banda) 
		{
			this.banda=banda;
			this.mcastGroup=mcastGroup;
			this.port=port;
			this.queue=queue;
			this.size=size;
			flag=true;
		}

		public void StartUDPSlave()
		{
			this.SlaveThread=new Thread(new ThreadStart(SendTh));
			this.SlaveThread.Start();
		}
		
		public void TerminateSlave() 
		{
			//la pausa avviene nel ciclo, fuori dal lock della coda
			this.resumeEvent.Reset();
		}
		public void ResumeSlave()
		{
			this.resumeEvent.Set();
		}
		public void StopSlave()
		{
			flag=false;
		}
		public void buildSocket()
		{
		}
		public void SendTh()
		{

			/*
			   mcastGroup e' la stringa del gruppo multicast a cui mandare i pacchetti.
			   port e' la stringa della porta del gruppo.
			*/
		IPAddress group;
		bool send_condition=false;
		Socket s = null;
			try 
			{
				Console.WriteLine("MCAST Send on Group: {0} Port: {1}", mcastGroup, port);
				
				group=IPAddress.Parse(mcastGroup);
				 
				s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 
					ProtocolType.Udp);
				// A multicast time-to-live of 1 keeps the datagrams on the local subnet, because
				// routers do not forward them.
				s.SetSocketOption(SocketOptionLevel.IP,
					SocketOptionName.MulticastTimeToLive, 1);
 
				byte [] packet_out = null;
				IPEndPoint iep = new IPEndPoint(group, Int32.Parse(port));

				// Connecting a UDP socket fixes the default destination, so Send needs no endpoint
				// on each call.
				s.Connect(iep);

				while (flag) 
				{
					// The loop polls the queue instead of waiting on a signal, and this short
					// sleep keeps it from spinning when the queue is empty.
					Thread.Sleep(1);
					resumeEvent.WaitOne();
					// Only the dequeue runs under the lock. The network send happens after the
					// lock is released, so the producer is never held up by socket I/O.
					lock (queue.SyncRoot)
					{
						if(queue.Count>0)
						{
							packet_out=(byte[])queue.Dequeue();
							send_condition=true;
						}
					}
					if(send_condition)
					{
						s.Send(packet_out,packet_out.Length, SocketFlags.None);
						// The lock is on the Band instance, so any other code that updates the
						// same counter must lock that same object.
						lock (banda)
						{
							banda.addByteInviati(packet_out.Length);
						}
						send_condition=false;
					}
					packet_out=null;
				}
				// This is reached only after flag turns false, so a stop takes effect at the end
				// of the current iteration.
				Console.WriteLine("Closing Connection...");
				s.Close();
			
			} 
			catch (Exception e) 
			{
				Console.Error.WriteLine(e.Message);
				//un errore di invio chiude comunque il socket
				if (s!=null) s.Close();
			}
		}
	}
}
