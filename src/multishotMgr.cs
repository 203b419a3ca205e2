/*
 * Runs a capture thread that grabs one screen rectangle through capture_screen at a fixed
 * interval. It pushes the Bitmap onto queue and the cursor position, made relative to that
 * rectangle, onto mouseQueue. Each pass adds one entry to each queue, so the two stay in step.
 * buildShotInfo sets the rectangle and interval and must be called before StartMultiShot;
 * StopThread clears the run flag, then aborts and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Collections;


namespace DesktopSharing
{
    public class multishotMgr
    {
        public imageConv imgConv;
        public capture cap_form;
        public capture_screen cap;
        public Thread MultiShotThread;
        /// <summary>
        /// Capture rectangle in screen coordinates; the captured size is right - left by bottom -
        /// top.
        /// </summary>
        public int bottom, right, left, top, nq;
        public long qualita;
        public int qs;
        public bool flag;
        public Queue queue;
        public Queue mouseQueue;

        public multishotMgr(Queue queue, Queue mouseQueue)
        {
            this.queue = queue;
            cap = new capture_screen();
            imgConv = new imageConv();
            flag = true;
            this.mouseQueue = mouseQueue;
        }

        public void StopThread()
        {
            lock (this)
            {
                this.flag = false;
            }
            this.MultiShotThread.Abort();
            this.MultiShotThread.Join();
        }

        public void buildShotInfo(int bottom, int right, int left, int top, long qualita, int qs, int nq)
        {
            this.bottom = bottom;
            this.left = left;
            this.qualita = qualita;
            this.top = top;
            this.right = right;
            this.nq = nq;
            // qs arrives as frames per second and is stored as a sleep in milliseconds by integer
            // division: 5 gives 200 and 3 gives 333. It must not be zero.
            this.qs = 1000 / qs;
        }

        public void StartMultiShot()
        {
            ThreadStart threadDelegate = new ThreadStart(this.MSTh);
            this.MultiShotThread = new Thread(threadDelegate);
            this.MultiShotThread.Start();

        }


        //Captures the configured screen area at the configured rate and adds the bitmap
        //and the mouse position, relative to the area, to the input queues.
        public void MSTh()
        {
            Boolean flag_thread = true;

            try
            {
                while (flag_thread)
                {
                    Bitmap new_capture;
                    mousePointer mousepos;
                    Point pos;

                    lock (this)
                    {
                        flag_thread = this.flag;
                    }
                    // Sleeping before each capture spaces them about qs milliseconds plus the
                    // capture time apart.
                    Thread.Sleep(qs);
                    new_capture = cap.PerformCapture(left, top, right - left, bottom - top);
                    mousepos = new mousePointer();
                    pos = mousepos.getPosition();
                    // Shifting by left and top makes the point relative to the captured area; it
                    // goes negative when the cursor is left of or above it.
                    pos.X = pos.X - left;
                    pos.Y = pos.Y - top;

                    //aggiungo l'immagine alla lista in input
                    lock (queue.SyncRoot)
                    {
                        queue.Enqueue(new_capture);
                    }

                    //aggiungo le coordinate del mouse alla lista in input
                    lock (mouseQueue.SyncRoot)
                    {
                        mouseQueue.Enqueue(pos);
                    }

                    // Re-reading the flag lets a stop request made during the capture end the loop
                    // before another sleep.
                    lock (this)
                    {
                        flag_thread = this.flag;
                    }

                }//end while
                // Reached only when the loop ends through the flag, not through an abort.
                cap_form.Hide();

            }//end try
            catch (ThreadAbortException)
            {
                // ResetAbort cancels the automatic rethrow so the thread ends normally after
                // StopThread aborts it.
                Thread.ResetAbort();
            }
        }
    }
}
