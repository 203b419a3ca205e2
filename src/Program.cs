using System;
using System.Windows.Forms;
using ScreenCaptureDotNet;

namespace DesktopSharing
{
    public class Program
    {
        //punto di avvio: apre il form Preview
        [STAThread]
        public static void Main()
        {
            Application.Run(new preview());
            //chiudendo il Preview termino anche i thread di streaming e ricezione
            Environment.Exit(0);
        }
    }
}
