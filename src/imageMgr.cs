/*
 * Runs a worker thread that turns captured screen frames into tile packets for a UDP sender. Each
 * pass takes the newest Bitmap from queueFromCapture and drops older ones. It splits the frame
 * into a grid of nCrops by nCrops tiles plus any leftover strips, and enqueues each tile as a byte
 * array on queueToUDPSlave. Outside keyframes a tile is sent only when its JPEG encoding differs
 * from the same tile of the previous frame, which is kept in a private one-slot queue. About once
 * a second the JPEG quality is lowered or raised from the rate read from the shared Band object,
 * and StartCropThread must run before StopCropThread, which uses CropThread.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

namespace DesktopSharing
{
    /// <summary>
    /// Every Enqueue and Dequeue on the two shared queues happens under that queue's SyncRoot.
    /// </summary>
    public class imageMgr
    {
        /// <summary>
        /// Input frames; the crop thread owns each Bitmap it dequeues and disposes it.
        /// </summary>
        public Queue     queueFromCapture;
        /// <summary>
        /// Output packets: each entry is a byte[] with the tile's x offset, its y offset, then its
        /// JPEG data.
        /// </summary>
        public Queue     queueToUDPSlave;
        public Thread    CropThread;
        /// <summary>
        /// Tiles per side: the base tile size is width / nCrops by height / nCrops, so this must be
        /// at least 1.
        /// </summary>
        public int       nCrops;
        /// <summary>
        /// Seconds between forced keyframes, compared with the whole-seconds part of the elapsed
        /// time.
        /// </summary>
        public int       keyframemax;
        /// <summary>
        /// Current JPEG quality handed to convertCropToJpeg; the crop thread keeps it between 0 and
        /// qualitaScelta.
        /// </summary>
        public long      qualita;
        /// <summary>
        /// Shared traffic counter; the seconds and byte totals are both read inside a single
        /// lock(banda).
        /// </summary>
        public Band      banda;
        /// <summary>
        /// Target rate in KB per second; qualita starts dropping once the measured rate passes
        /// limiteBanda - 10.
        /// </summary>
        public int       limiteBanda;

        /// <summary>
        /// Run flag read by the crop loop under lock(this) and cleared by StopCropThread.
        /// </summary>
        private bool flag;
        /// <summary>
        /// Ceiling for qualita: recovery after a bandwidth cut never goes above the quality chosen
        /// at construction.
        /// </summary>
        private long qualitaScelta;


        //costruttore
        public imageMgr(int nCrops, Queue queueFromCapture, Queue queueToUDPSlave, int keyframemax, long qualita,
                        Band banda, int limiteBanda)
        {

            // qualita and qualitaScelta start equal, so quality can only fall and then climb back
            // to the requested value.
            this.nCrops           = nCrops;
            this.queueFromCapture = queueFromCapture;
            this.queueToUDPSlave  = queueToUDPSlave;
            this.keyframemax      = keyframemax;
            this.flag             = true;
            this.qualita          = qualita;
            this.qualitaScelta    = qualita;
            this.banda            = banda;
            this.limiteBanda      = limiteBanda;
                                        
        }

        //avvio del thread
        public void StartCropThread()
        {

            // The reference is kept in CropThread so StopCropThread can abort and join this
            // thread.
            ThreadStart threadDelegate = new ThreadStart(this.CropToStreamTh);
            this.CropThread = new Thread(threadDelegate);
            this.CropThread.Start();

        }

        //arresta il thread
        public void StopCropThread()
        {
            // The flag is cleared under the lock the loop uses. Abort then interrupts a sleep or
            // an encode, and Join waits until the thread has ended. The catch in CropToStreamTh
            // absorbs its ThreadAbortException.
            lock (this)
            {
                this.flag = false;
            }
            this.CropThread.Abort();
            this.CropThread.Join();
        }

        //mi confronta i due crop e mi ritorna un valore booleano
        public Boolean CropEquals(Bitmap crop1, Bitmap crop2)
        {
            Boolean equals = false;

            //serializzazione crop1
            Stream stream1 = new MemoryStream();
            // Both tiles are encoded to JPEG with the default encoder and the encodings compared;
            // true means they match byte for byte.
            crop1.Save(stream1, ImageFormat.Jpeg);
            stream1.Position = 0;

            // The whole stream is read back into an array of exactly its length.
            byte[] byteImage1 = new byte[stream1.Length];
            stream1.Read(byteImage1, 0, (int)stream1.Length);
            stream1.Close();

            //serializzazione crop2
            Stream stream2 = new MemoryStream();
            crop2.Save(stream2, ImageFormat.Jpeg);
            stream2.Position = 0;

            byte[] byteImage2 = new byte[stream2.Length];
            stream2.Read(byteImage2, 0, (int)stream2.Length);
            stream2.Close();


            // Lengths are checked first; equal-length encodings are compared byte by byte,
            // stopping at the first mismatch. Two empty arrays would give false, since the loop
            // never runs.
            if (byteImage1.Length == byteImage2.Length)
            {
                for (int a = 0; a < byteImage1.Length; a++)
                {
                    if (byteImage1[a] != byteImage2[a])
                    {
                        equals = false;
                        break;
                    }
                    else equals = true;
                }
            }
            else equals = false;

            byteImage1 = null;
            byteImage2 = null;

            return equals;
        }

        //mi ritaglia il bitmap
        public Bitmap getCropByValue(Bitmap srcBitmap, int wstart, int hstart, int width, int height)
        {
            Bitmap cropBitmap = null;
            RectangleF cropArea = new RectangleF(wstart, hstart, width, height);
            PixelFormat pf = srcBitmap.PixelFormat;
            // Clone copies the area into a new Bitmap with the source's pixel format, which the
            // caller must dispose. The crop loops clamp the last row and column so the area stays
            // inside srcBitmap.
            cropBitmap = srcBitmap.Clone(cropArea, pf);
            return cropBitmap;
        }

        //questo metodo effettua diverse operazioni: divide l'immagine in tanti crops, effettua un controllo
        //con i crops precedenti e serializza in byte[] il crop da inviare a slave UDP
        public void CropToStreamTh()
        {
            byte[] bytes_to_send_slave;
            // One-slot history holding a copy of the last processed frame, which becomes preImage
            // on the next pass.
            Queue queuePrecedenti = new Queue();
            byte[] w, h;
            int k = 0;
            Bitmap Crop_s = null; Bitmap Crop_v = null;
            byte[] CropImageB;
            // Starts true so the first frame, which has nothing to compare with, is sent whole.
            bool keyframeflag = true;
            bool flag_thread = true;
            // Set when at least one frame was taken from the input queue in the current pass.
            bool bFlag = false;
            Bitmap preImage = null;
            Bitmap nextImage = null;
            Bitmap next = null;

            imageConv converter = new imageConv();

            try
            {

                // eventcreate marks the last keyframe, bandatime the last bandwidth check.
                DateTime eventcreate;
                eventcreate = DateTime.Now;
                DateTime bandatime;
                bandatime = DateTime.Now;

                while (flag_thread)
                {
                    // The short sleep keeps the loop from spinning when no frames arrive.
                    Thread.Sleep(10);
                    bFlag = false;

                    int secondiImpiegati = 0;
                    long totalemedia;
                    long totalebytes = 0;

                    lock (this)
                    {
                        // The flag is copied under lock; once it turns false the current pass
                        // still completes before the loop exits.
                        flag_thread = this.flag;
                    }

                    totalemedia = 0;
                    totalebytes = 0;
                    secondiImpiegati = 0;


                    // controllo qualità secondo banda
                    DateTime nowdate = DateTime.Now;
                    // Elapsed time since the last bandwidth check; the test below uses its whole
                    // Seconds component.
                    TimeSpan difftime = nowdate - bandatime;

                    // se è passato più di un secondo controllo la banda
                    if (difftime.Seconds > 1)
                    {

                        // si prende il valore della banda Band
                        lock (banda)
                        {
                            // Both values come from one lock so they describe the same interval;
                            // the average below is (bytes / 1024) / seconds, in KB per second.
                            secondiImpiegati = banda.getSecondi();
                            totalebytes = banda.getByteInviati();
                        }

                        // controllo di banda, ovviamente non indispensabile
                        totalemedia = (totalebytes / 1024) / secondiImpiegati;

                        // With limiteBanda 100, a rate of 95 takes 5 off qualita and 105 meets
                        // both tests and takes 15. A rate of 80 adds 5, capped at qualitaScelta,
                        // and rates from 91 to 100 never raise quality.
                        if (totalemedia > (limiteBanda - 10)) qualita -= 5;
                        if (totalemedia > limiteBanda) qualita -= 10;
                        //sotto il limite la qualità risale fino a quella scelta, e non scende sotto lo 0
                        if (totalemedia <= (limiteBanda - 10)) qualita = Math.Min(qualita + 5, qualitaScelta);
                        // The floor keeps quality from going negative after repeated cuts.
                        if (qualita < 0) qualita = 0;
                        // The interval restarts only when a check actually ran.
                        bandatime = DateTime.Now;
                    }

                    // Timestamp for the keyframe test, taken before the frame is fetched.
                    DateTime nowdate1 = DateTime.Now;

                    // Releases the frame left from the previous pass before a new one is taken.
                    if (nextImage != null) nextImage.Dispose();

                    // acquisizione nuovo frame
                    lock (queueFromCapture.SyncRoot)
                    {
                        // Draining the whole queue means only the newest frame is processed; if
                        // capture outpaces this loop, intermediate frames are dropped.
                        while (queueFromCapture.Count > 0)
                        {
                            //il quadro scavalcato da uno più recente va rilasciato
                            if (bFlag) nextImage.Dispose();
                            nextImage = (Bitmap)(queueFromCapture.Dequeue());

                            bFlag = true;
                        }
                    }

                    // split solo se ci sono frames da tagliare
                    if (bFlag)
                    {
                        // A separate copy lets the dequeued frame and the old tiles be released at
                        // once; next lives until the end of the pass.
                        next = new Bitmap(nextImage);
                        if (preImage != null) preImage.Dispose();
                        if (nextImage != null) nextImage.Dispose();
                        if (Crop_s != null) Crop_s.Dispose();
                        if (Crop_v != null) Crop_v.Dispose();

                        // Base tile size by integer division. A 1000 x 600 frame with nCrops 3
                        // gives 333 x 200 tiles, with columns at 0, 333, 666 and 999. The last
                        // column is clamped to 1 pixel wide, so the grid has four columns and
                        // three rows.
                        int width = next.Width / nCrops;
                        int height = next.Height / nCrops;

                        int widthcorrente = width;
                        int heightcorrente = height;

                        // se sono passati più di tot secondi invio keyframe
                        TimeSpan difftime1 = nowdate1 - eventcreate;

                        // A keyframe is due when the whole-seconds part of the time since the last
                        // one exceeds keyframemax; this only raises the flag.
                        if (difftime1.Seconds > keyframemax)
                        {
                            eventcreate = DateTime.Now;
                            keyframeflag = true;
                        }

                        // Takes the stored copy of the previous processed frame; preImage is null
                        // only on the very first frame.
                        if (queuePrecedenti.Count > 0) preImage = (Bitmap)queuePrecedenti.Dequeue();

                        // se non è keyframe
                        if (!keyframeflag)
                        {

                            // heightcorrente and widthcorrente are clamped for the last row or
                            // column and restored after each tile, so the loops always step by the
                            // base size.
                            for (int h_crop = 0; h_crop < next.Height; h_crop += heightcorrente)
                            {
                                for (int w_crop = 0; w_crop < next.Width; w_crop += widthcorrente)
                                {
                                    Boolean esito = false;

                                    // Distance to the right and bottom edges; when it is less than
                                    // a full tile, the tile shrinks to fit so Clone stays within
                                    // the frame.
                                    int wcorretto = next.Width - w_crop;
                                    int hcorretto = next.Height - h_crop;

                                    if (wcorretto < widthcorrente) widthcorrente = wcorretto;
                                    if (hcorretto < heightcorrente) heightcorrente = hcorretto;


                                    //assegnamenti per le crop
                                    Crop_v = getCropByValue(next, w_crop, h_crop, widthcorrente, heightcorrente);

                                    // Without a previous frame, esito stays false and the tile is
                                    // sent.
                                    if (preImage != null)
                                    {
                                        Crop_s = getCropByValue(preImage, w_crop, h_crop, widthcorrente, 
                                                                heightcorrente);

                                        esito = CropEquals(Crop_v, Crop_s);
                                        Crop_s.Dispose();
                                    }

                                    //Dispose dei crop per non occupare memoria.
                                    Crop_s.Dispose();
                                    // Restores the base size so the next column and row step by
                                    // whole tiles.
                                    widthcorrente = width;
                                    heightcorrente = height;

                                    // The tile changed or has nothing to compare with, so it is
                                    // encoded at the current quality and enqueued.
                                    if (!esito)
                                    {
                                        //getting byte array of jpeg crop image
                                        MemoryStream memCrop = converter.convertCropToJpeg(Crop_v, qualita);
                                        CropImageB = memCrop.ToArray();
                                        memCrop.Close();

                                        Crop_v.Dispose();

                                        // byte delle posizioni delle crop
                                        w = BitConverter.GetBytes(w_crop);
                                        h = BitConverter.GetBytes(h_crop);

                                        //addind 'w' and 'h' bytes with crop image bytes                    
                                        bytes_to_send_slave = new byte[CropImageB.Length + w.Length + h.Length];

                                        // Packet layout: bytes 0-3 hold the x offset and bytes 4-7
                                        // the y offset, each an int from BitConverter in machine
                                        // byte order, followed by the JPEG bytes. A 5,000-byte
                                        // JPEG gives a 5,008-byte packet.
                                        k = 0;
                                        for (int wa = 0; wa < w.Length; wa++)
                                        {
                                            bytes_to_send_slave[wa] = w[k]; k++;
                                        }

                                        k = 0;
                                        for (int ha = w.Length; ha < (w.Length + h.Length); ha++)
                                        {
                                            bytes_to_send_slave[ha] = h[k]; k++;
                                        }

                                        k = 0;
                                        for (int ca = (w.Length + h.Length); ca < bytes_to_send_slave.Length; ca++)
                                        {
                                            bytes_to_send_slave[ca] = CropImageB[k]; k++;
                                        }

                                        //saving byte array in queue
                                        lock (queueToUDPSlave.SyncRoot)
                                        {
                                            // Enqueued under SyncRoot, matching the locking used
                                            // on the input queue.
                                            queueToUDPSlave.Enqueue(bytes_to_send_slave);
                                        }
                                        bytes_to_send_slave = null;
                                        CropImageB = null;
                                    }
                                    else
                                    {
                                        // Unchanged tile: nothing is sent and the tile copies are
                                        // released.
                                        if (Crop_v != null) Crop_v.Dispose();
                                        if (Crop_s != null) Crop_s.Dispose();
                                    }
                                }
                            }
                        }
                        else
                        { //keyframe
                            // Keyframe: every tile is encoded and enqueued without comparison,
                            // using the same grid and clamping, so the whole frame goes out.
                            for (int o = 0; o < next.Height; o += heightcorrente)
                            {
                                for (int p = 0; p < next.Width; p += widthcorrente)
                                {
                                    int wcorretto = next.Width - p;
                                    int hcorretto = next.Height - o;

                                    if (wcorretto < widthcorrente) widthcorrente = wcorretto;
                                    if (hcorretto < heightcorrente) heightcorrente = hcorretto;

                                    Crop_v = getCropByValue(next, p, o, widthcorrente, heightcorrente);
                                    widthcorrente = width;
                                    heightcorrente = height;

                                    // Encoded at the current quality, which the bandwidth check
                                    // may have lowered.
                                    MemoryStream memCrop = converter.convertCropToJpeg(Crop_v, qualita);
                                    CropImageB = memCrop.ToArray();
                                    memCrop.Close();
                                    Crop_v.Dispose();


                                    // byte delle posizioni delle crop
                                    w = BitConverter.GetBytes(p);
                                    h = BitConverter.GetBytes(o);

                                    //addind 'w' and 'h' bytes with crop image bytes                    
                                    bytes_to_send_slave = new byte[CropImageB.Length + w.Length + h.Length];

                                    k = 0;
                                    for (int wa = 0; wa < w.Length; wa++)
                                    {
                                        bytes_to_send_slave[wa] = w[k]; k++;
                                    }

                                    k = 0;
                                    for (int ha = w.Length; ha < (w.Length + h.Length); ha++)
                                    {
                                        bytes_to_send_slave[ha] = h[k]; k++;
                                    }

                                    k = 0;
                                    for (int ca = (w.Length + h.Length); ca < bytes_to_send_slave.Length; ca++)
                                    {
                                        bytes_to_send_slave[ca] = CropImageB[k]; k++;
                                    }

                                    lock (queueToUDPSlave.SyncRoot)
                                    {
                                        queueToUDPSlave.Enqueue(bytes_to_send_slave);
                                    }
                                    bytes_to_send_slave = null;
                                    CropImageB = null;

                                }
                            }
                        }
                        // Later frames are compared tile by tile until the next keyframe interval.
                        keyframeflag = false;
                        // The used previous frame is released and a clone of the current one
                        // stored, keeping one frame of history; next itself is then disposed.
                        if (preImage != null) preImage.Dispose();
                        if (next != null)
                        {
                            queuePrecedenti.Enqueue(next.Clone());
                            next.Dispose();
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // ResetAbort cancels the automatic rethrow, so the thread ends normally after
                // StopCropThread aborts it.
                Thread.ResetAbort();
            }
        }
    }
}
