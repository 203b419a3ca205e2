/*
 * Drives the preview form as a user would and checks that the chosen screen area is captured and
 * shown. A borderless red window is placed at (100, 600) with size 200x150. The track bars are set
 * to that rectangle, and each value is echoed in its text box. button1 is then expected to put a
 * 200x150 red capture in prev_box. button2 should open a single capture form holding that same
 * bitmap and sized to it. Finally the screen under the OUTPUT window is captured again to check
 * that the image was really drawn there.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ScreenCaptureDotNet;
using DesktopSharing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PreviewTests
{
    static Control Find(Form form, string name)
    {
        return form.Controls[name];
    }

    // come l'utente che trascina la track bar
    static void Scroll(Form form, string track, int value)
    {
        TrackBar bar = (TrackBar)Find(form, track);
        bar.Value = value;
        // Setting Value raises ValueChanged but not Scroll. Invoking the protected OnScroll
        // through reflection raises Scroll as a drag would.
        typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(bar, new object[] { EventArgs.Empty });
    }

    // lascia al server X il tempo di disegnare le finestre
    static void Pump()
    {
        for (int i = 0; i < 20; i++)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }

    static void AssertNear(Color expected, Color actual)
    {
        // Each channel may differ by up to 39, which leaves room for small colour shifts in the
        // screen capture.
        Assert.True(Math.Abs(expected.R - actual.R) < 40 && Math.Abs(expected.G - actual.G) < 40
            && Math.Abs(expected.B - actual.B) < 40, expected + " != " + actual);
    }

    [Fact]
    public void Preview_shows_the_chosen_area_and_Capture_opens_it()
    {
        preview form = new preview();
        Form red = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.Red,
            StartPosition = FormStartPosition.Manual, Location = new Point(100, 600), Size = new Size(200, 150) };
        form.Show();
        red.Show();
        Pump();

        // Stop prima di ogni MultiShot non fa nulla
        ((Button)Find(form, "Stop_BT")).PerformClick();
        Scroll(form, "pi_x_track", 100);
        Scroll(form, "pi_y_track", 600);
        Scroll(form, "pf_x_track", 300);
        Scroll(form, "pf_y_track", 750);
        Scroll(form, "qla_track", 50);
        Scroll(form, "quadrTrack", 7);
        Scroll(form, "qs_track", 3);
        Assert.Equal(new[] { "100", "600", "300", "750", "50", "7", "3" },
            new[] { "pi_x", "pi_y", "pf_x", "pf_y", "qla_box", "quadrBox", "qs_Box" }.Select(n => Find(form, n).Text));

        ((Button)Find(form, "button1")).PerformClick();
        Bitmap shot = (Bitmap)((PictureBox)Find(form, "prev_box")).Image;
        Assert.Equal(new Size(200, 150), shot.Size);
        // Pixels two in from opposite corners check that the capture lines up with the red window
        // and is not shifted.
        AssertNear(Color.Red, shot.GetPixel(2, 2));
        AssertNear(Color.Red, shot.GetPixel(197, 147));

        ((Button)Find(form, "button2")).PerformClick();
        capture output = Application.OpenForms.OfType<capture>().Single();
        Assert.Same(shot, output.capture_box.Image);
        Assert.Equal(new Size(200, 150), output.Size);
        Pump();
        Point shown = output.capture_box.PointToScreen(new Point(100, 50));
        AssertNear(Color.Red, new capture_screen().PerformCapture(shown.X, shown.Y, 1, 1).GetPixel(0, 0));

        output.Close();
        red.Close();
        form.Close();
    }
}
