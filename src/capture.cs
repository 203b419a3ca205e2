using System.Windows.Forms;

namespace DesktopSharing
{
    /// <summary>
    /// Form OUTPUT: visualizza un quadro catturato o ricevuto.
    /// </summary>
    public class capture : System.Windows.Forms.Form
    {
        public System.Windows.Forms.PictureBox capture_box;

        public capture()
        {
            //
            // Necessario per il supporto di Progettazione Windows Form
            //
            InitializeComponent();
            // con Mono la capture_box prende la dimensione dell'immagine solo se ha già l'handle: lo creo subito
            System.IntPtr handle = this.capture_box.Handle;
        }

        #region Codice generato da Progettazione Windows Form
        private void InitializeComponent()
        {
            this.capture_box = new System.Windows.Forms.PictureBox();
            this.SuspendLayout();
            // 
            // capture_box
            // 
            this.capture_box.Location = new System.Drawing.Point(0, 0);
            this.capture_box.Name = "capture_box";
            this.capture_box.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.capture_box.TabIndex = 0;
            this.capture_box.TabStop = false;
            // 
            // capture
            // 
            this.Controls.Add(this.capture_box);
            this.Name = "capture";
            this.Text = "OUTPUT";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
