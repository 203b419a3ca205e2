/*
 * Tests the streaming pipeline over UDP multicast to one group, each test on its own port. Frames
 * are queued for imageMgr, which cuts them into tiles and queues datagrams for UDPSlave. UDPMaster
 * receives them into a queue, visualizer rebuilds frames, and VisClass shows them. Each datagram
 * holds two Int32 values from BitConverter, x then y, followed by the tile's JPEG bytes. Shared
 * queues are locked on SyncRoot, and Wait polls while pumping window messages.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ScreenCaptureDotNet;
using DesktopSharing;
using Xunit;

// Da eseguire dentro uno spazio di rete privato (vedi README): il multicast resta sul loopback.
public class StreamTests
{
    const string Group = "239.255.77.1";

    // quadro di n x n crop w x h, ognuna di un colore pieno diverso
    static Bitmap Tiles(int n, int w, int h)
    {
        // The frame is n*w by n*h, and tile (i, j) starts at (i*w, j*h). For example, n=3, w=40,
        // h=30 gives a 120x90 frame of nine 40x30 tiles.
        Bitmap frame = new Bitmap(n * w, n * h);
        using (Graphics g = Graphics.FromImage(frame))
        {
            // For n up to 3 every channel stays within 40..220, with blue lowest at 220-100-40=80.
            // Red depends only on i and green only on j, so every tile gets a distinct colour.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    using (Brush b = new SolidBrush(Color.FromArgb(40 + 70 * i, 40 + 70 * j, 220 - 50 * i - 20 * j)))
                        g.FillRectangle(b, i * w, j * h, w, h);
        }
        return frame;
    }

    static void Enqueue(Queue queue, object item)
    {
        lock (queue.SyncRoot) queue.Enqueue(item);
    }

    static object[] Drain(Queue queue)
    {
        lock (queue.SyncRoot)
        {
            object[] items = queue.ToArray();
            queue.Clear();
            return items;
        }
    }

    static bool Wait(Func<bool> condition)
    {
        // Gives up after 500 polls of 10 ms, about 5 seconds, then checks once more so the result
        // matches the final state. DoEvents lets BeginInvoke work queued for a window run
        // meanwhile.
        for (int i = 0; i < 500 && !condition(); i++)
        {
            Thread.Sleep(10);
            Application.DoEvents();
        }
        return condition();
    }

    static byte[] Datagram(int x, int y, Bitmap tile)
    {
        // 4 bytes of x, 4 of y, then the tile as a quality-100 JPEG, the layout the tests read
        // back.
        return BitConverter.GetBytes(x).Concat(BitConverter.GetBytes(y))
            .Concat(new imageConv().convertCropToJpeg(tile, 100).ToArray()).ToArray();
    }

    // l'invio come lo unisce multishot_BT_Click, verso il gruppo del test
    static imageMgr StartSending(string port, Queue frames, Band banda, out UDPSlave slave)
    {
        Queue toSlave = new Queue();
        // banda is the same object the test later reads to compare bytes sent with bytes received.
        slave = new UDPSlave(Group, port, toSlave, 1024 * 10, banda);
        slave.StartUDPSlave();
        imageMgr slice = new imageMgr(3, frames, toSlave, 30, 100, banda, 1000);
        slice.StartCropThread();
        return slice;
    }

    static void AssertNear(Color expected, Color actual)
    {
        Assert.True(Math.Abs(expected.R - actual.R) < 30 && Math.Abs(expected.G - actual.G) < 30
            && Math.Abs(expected.B - actual.B) < 30, expected + " != " + actual);
    }

    [Fact]
    public void MultiShot_sends_every_tile_then_only_the_changed_ones()
    {
        Queue frames = new Queue(), received = new Queue();
        Band banda = new Band();
        UDPMaster master = new UDPMaster(Group, "5101", received);
        master.startUDPMaster();
        Thread.Sleep(200);
        UDPSlave slave;
        imageMgr slice = StartSending("5101", frames, banda, out slave);

        // skipped is kept as its own clone so the test can later check that it was disposed.
        Bitmap frame = Tiles(3, 40, 30), skipped = (Bitmap)frame.Clone();
        // due quadri in coda insieme: si taglia il più recente e si rilascia l'altro
        lock (frames.SyncRoot)
        {
            frames.Enqueue(skipped);
            frames.Enqueue(frame.Clone());
        }
        Assert.True(Wait(() => received.Count == 9));
        // After nine datagrams arrive, the extra 300 ms gives any surplus datagram time to show
        // up, so the count of nine is exact.
        Thread.Sleep(300);
        byte[][] keyframe = Drain(received).Cast<byte[]>().ToArray();
        Assert.Equal(9, keyframe.Length);
        // Width on a disposed Bitmap throws ArgumentException, which shows the older queued frame
        // was released.
        Assert.Throws<ArgumentException>(() => skipped.Width);
        foreach (byte[] d in keyframe)
        {
            using (Bitmap tile = new Bitmap(new MemoryStream(d, 8, d.Length - 8)))
                Assert.Equal(new Size(40, 30), tile.Size);
        }
        // Positions are sorted by y then x, padded to three digits so string order matches number
        // order. They must be exactly the nine tile origins x 0/40/80 and y 0/30/60.
        Assert.Equal(
            from y in new[] { 0, 30, 60 } from x in new[] { 0, 40, 80 } select x + "," + y,
            keyframe.Select(d => BitConverter.ToInt32(d, 0) + "," + BitConverter.ToInt32(d, 4)).OrderBy(p => p.Split(',')[1].PadLeft(3) + p.Split(',')[0].PadLeft(3)));

        // The white rectangle spans (50,35) to (70,50), wholly inside the tile at x 40..80, y
        // 30..60. So only tile (40, 30) differs from the keyframe.
        using (Graphics g = Graphics.FromImage(frame)) g.FillRectangle(Brushes.White, 50, 35, 20, 15);
        Enqueue(frames, frame);
        Assert.True(Wait(() => received.Count == 1));
        Thread.Sleep(300);
        byte[][] changed = Drain(received).Cast<byte[]>().ToArray();
        Assert.Equal(new[] { 40, 30 }, new[] { BitConverter.ToInt32(changed.Single(), 0), BitConverter.ToInt32(changed.Single(), 4) });

        int sent = keyframe.Concat(changed).Sum(d => d.Length);
        // The byte total can trail the last datagram received, so it is polled rather than read
        // once.
        Assert.True(Wait(() => { lock (banda) return banda.getByteInviati() == sent; }));

        slice.StopCropThread();
        Assert.False(slice.CropThread.IsAlive);
        slave.StopSlave();
        master.StopMaster();
    }

    [Fact]
    public void The_band_limit_lowers_the_quality_not_below_zero_and_lets_it_recover()
    {
        Band banda = new Band();
        // 300 KB: 150 KB/s al controllo dopo 2 secondi, 75 KB/s a quello dopo 4
        banda.addByteInviati(300 * 1024);
        imageMgr slice = new imageMgr(3, new Queue(), new Queue(), 30, 10, banda, 100);
        slice.StartCropThread();
        Thread.Sleep(3000);
        // Read at about 3 s and 5 s, between the checks in the comment above. Quality must first
        // be held at 0 rather than going negative, then rise to 5.
        Assert.Equal(0, slice.qualita);
        Thread.Sleep(2000);
        Assert.Equal(5, slice.qualita);
        slice.StopCropThread();
    }

    [Fact]
    public void The_udp_threads_pause_resume_and_stop()
    {
        Queue toSlave = new Queue(), received = new Queue();
        UDPMaster master = new UDPMaster(Group, "5103", received);
        master.startUDPMaster();
        Thread.Sleep(200);
        UDPSlave slave = new UDPSlave(Group, "5103", toSlave, 1024 * 10, new Band());
        slave.StartUDPSlave();
        Thread.Sleep(100);

        slave.TerminateSlave();
        // un datagramma grande come la crop di pochi quadri per lato
        Enqueue(toSlave, new byte[20000]);
        Thread.Sleep(300);
        // While the slave is paused, the 20000-byte datagram stays queued and nothing is received.
        // After ResumeSlave it arrives whole.
        Assert.Empty(received);
        slave.ResumeSlave();
        Assert.True(Wait(() => received.Count == 1));
        Assert.Equal(20000, ((byte[])received.Peek()).Length);
        master.TerminateMaster();
        Enqueue(toSlave, new byte[] { 2 });
        Thread.Sleep(300);
        // A paused master leaves the one-byte datagram unread, so the count stays at one until
        // ResumeMaster.
        Assert.Single(received);
        master.ResumeMaster();
        Assert.True(Wait(() => received.Count == 2));

        // lo UDPMaster si ferma anche se non arriva più nulla
        master.StopMaster();
        Assert.True(master.MasterThread.Join(5000));
        slave.StopSlave();
        Assert.True(slave.SlaveThread.Join(5000));
    }

    [Fact]
    public void Stop_ends_the_capture()
    {
        Queue frames = new Queue();
        multishotMgr multishot = new multishotMgr(frames, new Queue());
        multishot.buildShotInfo(60, 80, 0, 0, 100, 20, 3);
        multishot.StartMultiShot();
        Assert.True(Wait(() => frames.Count > 0));
        Assert.Equal(new Size(80, 60), ((Bitmap)frames.Peek()).Size);

        multishot.StopThread();
        // Draining after StopThread and waiting 200 ms checks that no frame is queued after the
        // stop and that the thread has ended.
        Drain(frames);
        Thread.Sleep(200);
        Assert.False(multishot.MultiShotThread.IsAlive);
        Assert.Empty(frames);
    }

    [Fact]
    public void Ricevi_shows_the_received_tiles_in_the_output_window()
    {
        Queue frames = new Queue(), udpBuffer = new Queue(), imageBuffer = new Queue();
        Band banda = new Band();
        UDPMaster master = new UDPMaster(Group, "5102", udpBuffer);
        master.startUDPMaster();
        new visualizer(udpBuffer, imageBuffer).StartVisThread();
        VisClass client = new VisClass(imageBuffer);
        client.StartVisClassThread();
        Thread.Sleep(200);
        UDPSlave slave;
        imageMgr slice = StartSending("5102", frames, banda, out slave);

        Bitmap frame = Tiles(3, 40, 30);
        Enqueue(frames, frame.Clone());
        // The shown image only reaches the full 120x90 once the bottom-right tile has arrived. The
        // 300 ms after that lets the remaining tiles land.
        Assert.True(Wait(() => client.output.capture_box.Image != null && client.output.capture_box.Image.Size == frame.Size));
        Thread.Sleep(300);
        Application.DoEvents();
        Bitmap shown = (Bitmap)client.output.capture_box.Image;
        Assert.Equal(frame.Size, client.output.ClientSize);
        // Samples the centre of each of the nine tiles, away from tile edges where JPEG blurs
        // colours together.
        for (int x = 20; x < 120; x += 40)
            for (int y = 15; y < 90; y += 30)
                AssertNear(frame.GetPixel(x, y), shown.GetPixel(x, y));

        slice.StopCropThread();
        slave.StopSlave();
        master.StopMaster();
        // il form OUTPUT si chiude mentre il thread prende un quadro: il thread finisce senza errori
        bool errore = false;
        AppDomain.CurrentDomain.UnhandledException += (o, a) => errore = true;
        // Holding SyncRoot while closing can leave VisClassTh waiting on the lock after its
        // IsDisposed check. It then dequeues the frame with the window already gone and must end
        // through its catch.
        lock (imageBuffer.SyncRoot)
        {
            imageBuffer.Enqueue(frame.Clone());
            Thread.Sleep(100);
            client.output.Close();
        }
        // The thread must finish within 2 seconds, and no unhandled exception may have been raised
        // on any thread.
        Assert.True(client.VisClassThread.Join(2000));
        Assert.False(errore);
    }

    [Fact]
    public void A_cut_datagram_is_skipped_and_the_next_one_drawn()
    {
        Queue udpBuffer = new Queue(), imageBuffer = new Queue();
        // una crop grande arrivata tagliata a 5000 byte
        Random random = new Random(1);
        Bitmap noise = new Bitmap(100, 100);
        for (int x = 0; x < 100; x++)
            for (int y = 0; y < 100; y++)
                noise.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
        byte[] cut = Datagram(0, 0, noise);
        Array.Resize(ref cut, 5000);
        Enqueue(udpBuffer, cut);
        Enqueue(udpBuffer, Datagram(40, 30, Tiles(1, 40, 30)));

        new visualizer(udpBuffer, imageBuffer).StartVisThread();
        Assert.True(Wait(() => imageBuffer.Count > 0));
        Bitmap frame = (Bitmap)Drain(imageBuffer).Last();
        // 80x60 is exactly the extent of the 40x30 tile at (40, 30). A drawn 100x100 cut tile
        // would have made the frame at least 100x100. The colour is checked at that tile's centre,
        // (60, 45).
        Assert.Equal(new Size(80, 60), frame.Size);
        AssertNear(Tiles(1, 40, 30).GetPixel(0, 0), frame.GetPixel(60, 45));
    }
}
