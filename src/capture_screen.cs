using System.Drawing;

namespace DesktopSharing
{
    public class capture_screen
    {
        //cattura l'area dello schermo che parte da (x, y) con la dimensione data
        public Bitmap PerformCapture(int x, int y, int width, int height)
        {
            Bitmap shot = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(shot))
            {
                g.CopyFromScreen(x, y, 0, 0, new Size(width, height));
            }
            return shot;
        }
    }
}
