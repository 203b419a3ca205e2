/*
 * Runs a loop that drains received packets from a queue shared with other threads, draws each
 * decoded crop at its position onto one growing frame, and after each batch publishes a snapshot
 * of that frame to a second shared queue. Both queues are locked on their SyncRoot. StartVisThread
 * must be called after construction for any work to happen.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Drawing;

namespace DesktopSharing
{
    public class visualizer
    {
        public Queue udpBuffer;
        public Queue imageBuffer;
        public Thread VisThread;
        public Bitmap frame;

        public visualizer(Queue udpBuffer, Queue imageBuffer)
        {
            this.udpBuffer = udpBuffer;
            this.imageBuffer = imageBuffer;
            // Starts at 1x1 so the growth check below can enlarge the frame to fit whatever
            // arrives.
            this.frame = new Bitmap(1, 1);
        }

        public void StartVisThread()
        {
            this.VisThread = new Thread(new ThreadStart(this.VisTh));
            // As a background thread it does not keep the process alive on its own.
            this.VisThread.IsBackground = true;
            this.VisThread.Start();
        }

        //prende i pacchetti [x int32][y int32][JPEG della crop] ricevuti dallo UDPMaster,
        //disegna ogni crop al suo posto nel quadro e mette in coda una copia del quadro
        public void VisTh()
        {
            while (true)
            {
                // Pauses between batches so an empty queue does not cause a busy spin.
                Thread.Sleep(10);
                bool aggiornato = false;
                while (true)
                {
                    byte[] packet_in;
                    lock (udpBuffer.SyncRoot)
                    {
                        // Breaking inside the lock still releases it and ends the current batch.
                        if (udpBuffer.Count == 0) break;
                        packet_in = (byte[])udpBuffer.Dequeue();
                    }
                    try
                    {
                        //un JPEG completo termina con il marcatore EOI (FF D9): senza, il pacchetto è arrivato tagliato
                        if (packet_in[packet_in.Length - 2] != 0xFF || packet_in[packet_in.Length - 1] != 0xD9)
                            throw new ArgumentException("Pacchetto tagliato, crop scartata");
                        // The header is read with machine byte order; a packet under 8 bytes
                        // throws here and is only logged.
                        int x = BitConverter.ToInt32(packet_in, 0);
                        int y = BitConverter.ToInt32(packet_in, 4);
                        using (Bitmap crop = new Bitmap(new MemoryStream(packet_in, 8, packet_in.Length - 8)))
                        {
                            //il quadro cresce fino a contenere la crop più lontana
                            if (x + crop.Width > frame.Width || y + crop.Height > frame.Height)
                            {
                                // Example: frame 100x50 with a 40x30 crop at (80,40) gives a new
                                // 120x70 frame.
                                Bitmap nuovo = new Bitmap(Math.Max(x + crop.Width, frame.Width), Math.Max(y + crop.Height, frame.Height));
                                using (Graphics g = Graphics.FromImage(nuovo))
                                {
                                    g.DrawImageUnscaled(frame, 0, 0);
                                }
                                // The old frame is disposed only after its pixels were copied into
                                // the new one.
                                frame.Dispose();
                                frame = nuovo;
                            }
                            using (Graphics g = Graphics.FromImage(frame))
                            {
                                g.DrawImage(crop, x, y, crop.Width, crop.Height);
                            }
                        }
                        aggiornato = true;
                    }
                    catch (Exception e)
                    {
                        // A bad packet is skipped and the loop keeps draining.
                        Console.Error.WriteLine(e.Message);
                    }
                }
                if (aggiornato)
                {
                    lock (imageBuffer.SyncRoot)
                    {
                        // A clone is queued once per batch so the consumer holds a snapshot
                        // unaffected by later drawing.
                        imageBuffer.Enqueue(frame.Clone());
                    }
                }
            }
        }
    }
}
