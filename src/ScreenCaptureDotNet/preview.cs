using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using DesktopSharing;

namespace ScreenCaptureDotNet
{
	/// <summary>
	/// Descrizione di riepilogo per preview.
	/// </summary>
	public class preview : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox pi_x;
		private System.Windows.Forms.TextBox pi_y;
		private System.Windows.Forms.TextBox pf_x;
		private System.Windows.Forms.TextBox pf_y;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.PictureBox prev_box;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.TrackBar pi_x_track;
		private System.Windows.Forms.TrackBar pi_y_track;
		private System.Windows.Forms.TrackBar pf_x_track;
		private System.Windows.Forms.TrackBar pf_y_track;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox qla_box;
		private System.Windows.Forms.TrackBar qla_track;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.TextBox quadrBox;
		private System.Windows.Forms.TrackBar quadrTrack;
		private System.Windows.Forms.Button multishot_BT;
		private System.Windows.Forms.Button Stop_BT;

		/// <summary>
		/// Holds the last frame captured by Preview, already converted to JPEG. It stays null until
		/// Preview has been clicked, and Capture displays whatever it holds.
		/// </summary>
		private System.Drawing.Bitmap screen_shot;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.TextBox qs_Box;
		private System.Windows.Forms.TrackBar qs_track;
		private System.Windows.Forms.Button button3;
		/// <summary>
		/// Kept as a field so Stop can reach the most recently started manager. Each MultiShot
		/// click replaces it.
		/// </summary>
		private multishotMgr multishot;


		/// <summary>
		/// Variabile di progettazione necessaria.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public preview()
		{
			//
			// Necessario per il supporto di Progettazione Windows Form
			//
			InitializeComponent();
		}

		/// <summary>
		/// Pulire le risorse in uso
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Codice generato da Progettazione Windows Form
		/// <summary>
		/// Metodo necessario per il supporto della finestra di progettazione. Non modificare
		/// il contenuto del metodo con l'editor di codice.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.pi_x = new System.Windows.Forms.TextBox();
			this.pi_y = new System.Windows.Forms.TextBox();
			this.pf_x = new System.Windows.Forms.TextBox();
			this.pf_y = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.prev_box = new System.Windows.Forms.PictureBox();
			this.button2 = new System.Windows.Forms.Button();
			this.pi_x_track = new System.Windows.Forms.TrackBar();
			this.pi_y_track = new System.Windows.Forms.TrackBar();
			this.pf_x_track = new System.Windows.Forms.TrackBar();
			this.pf_y_track = new System.Windows.Forms.TrackBar();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.qla_box = new System.Windows.Forms.TextBox();
			this.qla_track = new System.Windows.Forms.TrackBar();
			this.label7 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.quadrBox = new System.Windows.Forms.TextBox();
			this.quadrTrack = new System.Windows.Forms.TrackBar();
			this.multishot_BT = new System.Windows.Forms.Button();
			this.Stop_BT = new System.Windows.Forms.Button();
			this.label9 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.qs_Box = new System.Windows.Forms.TextBox();
			this.qs_track = new System.Windows.Forms.TrackBar();
			this.button3 = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.pi_x_track)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pi_y_track)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pf_x_track)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pf_y_track)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.qla_track)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.quadrTrack)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.qs_track)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(104, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "punto iniziale X";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 72);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(104, 16);
			this.label2.TabIndex = 1;
			this.label2.Text = "punto iniziale Y";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 128);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(104, 16);
			this.label3.TabIndex = 2;
			this.label3.Text = "punto finale X";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(16, 184);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(104, 16);
			this.label4.TabIndex = 3;
			this.label4.Text = "punto finale Y";
			// 
			// pi_x
			// 
			this.pi_x.Location = new System.Drawing.Point(120, 16);
			this.pi_x.Name = "pi_x";
			this.pi_x.Size = new System.Drawing.Size(48, 20);
			this.pi_x.TabIndex = 4;
			this.pi_x.Text = "0";
			// 
			// pi_y
			// 
			this.pi_y.Location = new System.Drawing.Point(120, 72);
			this.pi_y.Name = "pi_y";
			this.pi_y.Size = new System.Drawing.Size(48, 20);
			this.pi_y.TabIndex = 5;
			this.pi_y.Text = "0";
			// 
			// pf_x
			// 
			this.pf_x.Location = new System.Drawing.Point(120, 128);
			this.pf_x.Name = "pf_x";
			this.pf_x.Size = new System.Drawing.Size(48, 20);
			this.pf_x.TabIndex = 6;
			this.pf_x.Text = "1024";
			// 
			// pf_y
			// 
			this.pf_y.Location = new System.Drawing.Point(120, 184);
			this.pf_y.Name = "pf_y";
			this.pf_y.Size = new System.Drawing.Size(48, 20);
			this.pf_y.TabIndex = 7;
			this.pf_y.Text = "768";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(448, 272);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(328, 32);
			this.button1.TabIndex = 8;
			this.button1.Text = "Preview";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// prev_box
			// 
			this.prev_box.Location = new System.Drawing.Point(456, 16);
			this.prev_box.Name = "prev_box";
			this.prev_box.Size = new System.Drawing.Size(320, 240);
			this.prev_box.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.prev_box.TabIndex = 9;
			this.prev_box.TabStop = false;
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(448, 320);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(328, 32);
			this.button2.TabIndex = 10;
			this.button2.Text = "Capture";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// pi_x_track
			// 
			this.pi_x_track.Location = new System.Drawing.Point(184, 16);
			this.pi_x_track.Maximum = 1280;
			this.pi_x_track.Name = "pi_x_track";
			this.pi_x_track.Size = new System.Drawing.Size(240, 45);
			this.pi_x_track.TabIndex = 11;
			this.pi_x_track.TickFrequency = 100;
			this.pi_x_track.Scroll += new System.EventHandler(this.pi_x_track_Scroll);
			// 
			// pi_y_track
			// 
			this.pi_y_track.Location = new System.Drawing.Point(184, 72);
			this.pi_y_track.Maximum = 1024;
			this.pi_y_track.Name = "pi_y_track";
			this.pi_y_track.Size = new System.Drawing.Size(240, 45);
			this.pi_y_track.TabIndex = 12;
			this.pi_y_track.TickFrequency = 100;
			this.pi_y_track.Scroll += new System.EventHandler(this.pi_y_track_Scroll);
			// 
			// pf_x_track
			// 
			this.pf_x_track.Location = new System.Drawing.Point(184, 128);
			this.pf_x_track.Maximum = 1280;
			this.pf_x_track.Name = "pf_x_track";
			this.pf_x_track.Size = new System.Drawing.Size(240, 45);
			this.pf_x_track.TabIndex = 13;
			this.pf_x_track.TickFrequency = 100;
			this.pf_x_track.Value = 1024;
			this.pf_x_track.Scroll += new System.EventHandler(this.pf_x_track_Scroll);
			// 
			// pf_y_track
			// 
			this.pf_y_track.Location = new System.Drawing.Point(184, 184);
			this.pf_y_track.Maximum = 1024;
			this.pf_y_track.Name = "pf_y_track";
			this.pf_y_track.Size = new System.Drawing.Size(240, 45);
			this.pf_y_track.TabIndex = 14;
			this.pf_y_track.TickFrequency = 100;
			this.pf_y_track.Value = 768;
			this.pf_y_track.Scroll += new System.EventHandler(this.pf_y_track_Scroll);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(16, 240);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(112, 16);
			this.label5.TabIndex = 15;
			this.label5.Text = "Compressione JPEG";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(16, 264);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(40, 16);
			this.label6.TabIndex = 16;
			this.label6.Text = "Qualità";
			// 
			// qla_box
			// 
			this.qla_box.Location = new System.Drawing.Point(72, 264);
			this.qla_box.Name = "qla_box";
			this.qla_box.Size = new System.Drawing.Size(32, 20);
			this.qla_box.TabIndex = 17;
			this.qla_box.Text = "100";
			// 
			// qla_track
			// 
			this.qla_track.Location = new System.Drawing.Point(120, 264);
			this.qla_track.Maximum = 100;
			this.qla_track.Name = "qla_track";
			this.qla_track.Size = new System.Drawing.Size(304, 45);
			this.qla_track.TabIndex = 18;
			this.qla_track.TickFrequency = 10;
			this.qla_track.Value = 100;
			this.qla_track.Scroll += new System.EventHandler(this.qla_track_Scroll);
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(16, 312);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(112, 16);
			this.label7.TabIndex = 19;
			this.label7.Text = "Numero quadri";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(16, 336);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(40, 16);
			this.label8.TabIndex = 20;
			this.label8.Text = "Quadri";
			// 
			// quadrBox
			// 
			this.quadrBox.Location = new System.Drawing.Point(72, 336);
			this.quadrBox.Name = "quadrBox";
			this.quadrBox.Size = new System.Drawing.Size(32, 20);
			this.quadrBox.TabIndex = 21;
			this.quadrBox.Text = "30";
			// 
			// quadrTrack
			// 
			this.quadrTrack.Location = new System.Drawing.Point(120, 336);
			this.quadrTrack.Maximum = 30;
			this.quadrTrack.Minimum = 1;
			this.quadrTrack.Name = "quadrTrack";
			this.quadrTrack.Size = new System.Drawing.Size(304, 45);
			this.quadrTrack.TabIndex = 22;
			this.quadrTrack.TickFrequency = 5;
			this.quadrTrack.Value = 30;
			this.quadrTrack.Scroll += new System.EventHandler(this.quadrTrack_Scroll);
			// 
			// multishot_BT
			// 
			this.multishot_BT.Location = new System.Drawing.Point(448, 368);
			this.multishot_BT.Name = "multishot_BT";
			this.multishot_BT.Size = new System.Drawing.Size(328, 32);
			this.multishot_BT.TabIndex = 23;
			this.multishot_BT.Text = "MultiShot";
			this.multishot_BT.Click += new System.EventHandler(this.multishot_BT_Click);
			// 
			// Stop_BT
			// 
			this.Stop_BT.Location = new System.Drawing.Point(448, 416);
			this.Stop_BT.Name = "Stop_BT";
			this.Stop_BT.Size = new System.Drawing.Size(328, 32);
			this.Stop_BT.TabIndex = 24;
			this.Stop_BT.Text = "Stop";
			this.Stop_BT.Click += new System.EventHandler(this.Stop_BT_Click);
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(16, 384);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(128, 16);
			this.label9.TabIndex = 25;
			this.label9.Text = "Numero quadri/secondo";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(16, 408);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(88, 16);
			this.label10.TabIndex = 26;
			this.label10.Text = "Quadri/secondo";
			// 
			// qs_Box
			// 
			this.qs_Box.Location = new System.Drawing.Point(112, 408);
			this.qs_Box.Name = "qs_Box";
			this.qs_Box.Size = new System.Drawing.Size(32, 20);
			this.qs_Box.TabIndex = 27;
			this.qs_Box.Text = "1";
			// 
			// qs_track
			// 
			this.qs_track.Location = new System.Drawing.Point(152, 408);
			this.qs_track.Maximum = 20;
			this.qs_track.Minimum = 1;
			this.qs_track.Name = "qs_track";
			this.qs_track.Size = new System.Drawing.Size(272, 45);
			this.qs_track.TabIndex = 28;
			this.qs_track.Value = 1;
			this.qs_track.Scroll += new System.EventHandler(this.qs_track_Scroll);
			// 
			// button3
			// 
			this.button3.Location = new System.Drawing.Point(448, 464);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(328, 32);
			this.button3.TabIndex = 29;
			this.button3.Text = "Ricevi";
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// preview
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(808, 510);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.qs_track);
			this.Controls.Add(this.qs_Box);
			this.Controls.Add(this.label10);
			this.Controls.Add(this.label9);
			this.Controls.Add(this.Stop_BT);
			this.Controls.Add(this.multishot_BT);
			this.Controls.Add(this.quadrTrack);
			this.Controls.Add(this.quadrBox);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.qla_track);
			this.Controls.Add(this.qla_box);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.pf_y_track);
			this.Controls.Add(this.pf_x_track);
			this.Controls.Add(this.pi_y_track);
			this.Controls.Add(this.pi_x_track);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.prev_box);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.pf_y);
			this.Controls.Add(this.pf_x);
			this.Controls.Add(this.pi_y);
			this.Controls.Add(this.pi_x);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Name = "preview";
			this.Text = "Preview";
			((System.ComponentModel.ISupportInitialize)(this.pi_x_track)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pi_y_track)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pf_x_track)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pf_y_track)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.qla_track)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.quadrTrack)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.qs_track)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private void button1_Click(object sender, System.EventArgs e)
		{
			capture_screen sc = new capture_screen();
			// Ricavo le coordinate per lo screen capture
			int pf1_y = Convert.ToInt32(pf_y.Text);
			int pf1_x = Convert.ToInt32(pf_x.Text);
			int pi1_x = Convert.ToInt32(pi_x.Text);
			int pi1_y = Convert.ToInt32(pi_y.Text);
			// Width and height are the end point minus the start point. With the defaults 0,0 and
			// 1024,768, for example, this captures a 1024×768 region from the top-left corner.
			screen_shot=sc.PerformCapture(pi1_x,pi1_y,pf1_x-pi1_x,pf1_y-pi1_y);
			
			// Converto l'immagine in JPEG e lo memorizzo nella variabile screen_shot
			long q_level = Convert.ToInt32(qla_box.Text);
			imageConv img = new imageConv();
			screen_shot=img.convertToJpeg(screen_shot,q_level);
			
			// Visualizzo l'immagine convertita nella preview box
			prev_box.Image = screen_shot;
		}

		private void pi_x_track_Scroll(object sender, System.EventArgs e)
		{
			// The trackbar handlers copy values into the text boxes only, never the reverse. The
			// capture code reads the text boxes, so a value typed by hand takes effect even when
			// it lies outside the trackbar's range.
			pi_x.Text = pi_x_track.Value.ToString();
		}

		private void pi_y_track_Scroll(object sender, System.EventArgs e)
		{
			pi_y.Text = pi_y_track.Value.ToString();
		}

		private void pf_x_track_Scroll(object sender, System.EventArgs e)
		{
			pf_x.Text = pf_x_track.Value.ToString();
		}

		private void pf_y_track_Scroll(object sender, System.EventArgs e)
		{
			pf_y.Text = pf_y_track.Value.ToString();
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			// Apro il form OUTPUT
			capture output = new capture();
			// Visualizzo l'ultimo quadro catturato
			output.capture_box.Image = screen_shot;
			// Dimensiono il Form OUTPUT in relazione all'immagine
			output.Width = output.capture_box.Width;
			// The form is sized to the picture box's designer size, not to the size of the
			// captured image.
			output.Height = output.capture_box.Height;
			// Visualizzo il form OUTPUT
			output.Show();
		}

		private void qla_track_Scroll(object sender, System.EventArgs e)
		{
			qla_box.Text = qla_track.Value.ToString();
		}

		private void quadrTrack_Scroll(object sender, System.EventArgs e)
		{
			quadrBox.Text = quadrTrack.Value.ToString();
		}

		private void multishot_BT_Click(object sender, System.EventArgs e)
		{
			// prendo le coordinate dell'area da catturare
			int pf1_y = Convert.ToInt32(pf_y.Text);
			int pf1_x = Convert.ToInt32(pf_x.Text);
			int pi1_x = Convert.ToInt32(pi_x.Text);
			int pi1_y = Convert.ToInt32(pi_y.Text);
			// Leggo il parametro di qualità dal form
			long qla = Convert.ToInt32(qla_box.Text);
			// Leggo il parametro della frequenza di cattura dal form
			int qs = Convert.ToInt32(qs_Box.Text);
			// Leggo il parametro di numero di quadri dal form
			int q = Convert.ToInt32(quadrBox.Text);
			// Creo la coda di memoria appoggio per il multishotMgr
			Queue multishotBuffer = new Queue();
			// New queues are created on every click, so each MultiShot starts its own separate
			// chain.
			Queue udpMemory = new Queue();
			Queue mouseBuffer = new Queue();
			// Creo la banda che conta i byte inviati dallo UDPSlave
			Band banda = new Band();
			// The sender is started before any frames exist. It simply polls the empty udpMemory
			// queue until the imageMgr fills it.
			UDPSlave sl= new UDPSlave("224.5.6.7","5000", udpMemory,1024*10,banda);
			sl.StartUDPSlave();

			// Istanzio il multishotMgr
			multishot = new multishotMgr(multishotBuffer, mouseBuffer);
			// Configuro lo shotInfo
			multishot.buildShotInfo(pf1_y, pf1_x, pi1_x, pi1_y, qla, qs, q);


			// Avvio la generazione dei frame
			multishot.StartMultiShot();
			
			// Istanzio l'imageMgr
			imageMgr slice = new imageMgr(q,multishotBuffer, udpMemory, 5, qla, banda, 1000);
			// Considerando che il numero di quadri in memoria rappresenta il
			// numero di secondi effettivi per rendere compatibile lo streaming
			// lo settiamo come frequenza di cattura

			// Avvio la gestione delle immagini
			slice.StartCropThread();
		}

		private void Stop_BT_Click(object sender, System.EventArgs e)
		{
			// The field is null until MultiShot has been clicked, and this check keeps Stop from
			// failing before then.
			if (multishot != null)
			{
				multishot.StopThread();
			}
		}

		private void qs_track_Scroll(object sender, System.EventArgs e)
		{
			qs_Box.Text = qs_track.Value.ToString();
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			Queue udpBuffer = new Queue();
			Queue imageBuffer= new Queue();
			// The group and port match the ones the sender uses in multishot_BT_Click, so one
			// instance can receive its own stream.
			UDPMaster master = new UDPMaster("224.5.6.7","5000",udpBuffer);
			master.startUDPMaster();
			// The visualizer is given the queue the master fills and the queue that VisClass is
			// given next, which links the three threads in order.
			visualizer vis = new visualizer(udpBuffer,imageBuffer);
			vis.StartVisThread();
			VisClass client = new VisClass(imageBuffer);
			client.StartVisClassThread();
		}
	}
}
