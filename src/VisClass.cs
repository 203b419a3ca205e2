/*
 * Displays frames from a shared queue in an OUTPUT window. The constructor builds and shows that
 * window on the calling thread. StartVisClassThread then runs VisClassTh in the background, which
 * drains the queue, keeps only the newest bitmap and hands it to the window's thread with
 * BeginInvoke.
 */
using System;
using System.Collections;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopSharing
{
    public class VisClass
    {
        public Queue imageBuffer;
        public capture output;
        public Thread VisClassThread;

        public VisClass(Queue imageBuffer)
        {
            this.imageBuffer = imageBuffer;
            //apro il form OUTPUT sul thread del form che lo crea
            output = new capture();
            output.Show();
        }

        public void StartVisClassThread()
        {
            this.VisClassThread = new Thread(new ThreadStart(this.VisClassTh));
            this.VisClassThread.IsBackground = true;
            this.VisClassThread.Start();
        }

        //prende l'ultimo quadro in coda e lo visualizza nel form OUTPUT
        public void VisClassTh()
        {
            while (!output.IsDisposed)
            {
                Thread.Sleep(10);
                Bitmap ultimo = null;
                lock (imageBuffer.SyncRoot)
                {
                    // Only the last queued frame is shown. With three waiting, the first two are
                    // disposed here and only the third reaches the window.
                    while (imageBuffer.Count > 0)
                    {
                        if (ultimo != null) ultimo.Dispose();
                        ultimo = (Bitmap)imageBuffer.Dequeue();
                    }
                }
                if (ultimo == null) continue;
                try
                {
                    // The swap runs on the window's thread. The old image is disposed only after
                    // the new one is set, so the box is not left holding a disposed bitmap.
                    output.BeginInvoke(new MethodInvoker(delegate
                    {
                        Image precedente = output.capture_box.Image;
                        output.capture_box.Image = ultimo;
                        output.ClientSize = output.capture_box.Size;
                        if (precedente != null) precedente.Dispose();
                    }));
                }
                catch (InvalidOperationException)
                {
                    //il form OUTPUT si è chiuso dopo il controllo del ciclo
                    ultimo.Dispose();
                    break;
                }
            }
        }
    }
}
