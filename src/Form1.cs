/*
 * Downloads a fixed set of DLLs, a platforms/qwindows.dll plugin and AeroGen.exe into the working
 * directory, checks each against a hash fetched from the server, then launches the program and
 * closes. Once the form is shown, Start runs on a background thread in a fixed order: libraries,
 * then the platforms folder, then the plugin, then the application. All control updates go through
 * Invoke.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;

namespace wfupdater
{
	public class Form1 : Form
	{
		/// <summary>
		/// Base names only: each entry needs a matching ".dll" and ".md5" on the server, and list
		/// order sets download order.
		/// </summary>
		private List<string> libraries;
		private string app = "AeroGen.exe";
		private string website = "https://files.example/AeroGen/blob/master/";
		
		public Form1()
		{
			InitializeComponent();
			// Every request is built as website + name + "?raw=true", so an override needs its
			// trailing slash.
			website = Environment.GetEnvironmentVariable("WFUPDATER_WEBSITE") ?? website;
			libraries = new List<string>();
			libraries.Add("Qt5Core");
			libraries.Add("libwinpthread-1");
			libraries.Add("icuin52");
			libraries.Add("icuuc52");
			libraries.Add("icudt52");
			libraries.Add("Qt5Gui");
			libraries.Add("Qt5OpenGL");
			libraries.Add("Qt5Widgets");
			libraries.Add("libstdc++-6");
			libraries.Add("libcurl");
			libraries.Add("libidn-11");
			libraries.Add("libeay32");
			libraries.Add("ssleay32");
			libraries.Add("libgcc_s_dw2-1");
			libraries.Add("zlib1");
			// The two extra steps are the plugin and the application, so with 15 libraries the bar
			// runs to 17.
			progressBar1.Maximum = libraries.Count + 2;
			label1.Text = "Progress: 0 / " + (libraries.Count + 2);
		}
		
		/// <summary>
		/// The local path equals the remote name, so "platforms/qwindows.dll" needs its folder to
		/// exist first. A WebException is swallowed, so callers learn of a failure only from the
		/// hash check that follows.
		/// </summary>
		private void DownloadFiles(string filename)
		{
			using (WebClient client = new WebClient())
			{
				try {
					client.DownloadFile(website + filename + "?raw=true", filename);
				} catch (WebException e) { }
			}
		}
		
		/// <summary>
		/// As a background thread it won't keep the process alive after the form closes.
		/// </summary>
		private void Form1_Shown(object sender, EventArgs e)
		{
			Thread oThread = new Thread(new ThreadStart(this.Start));
			oThread.IsBackground = true;
			oThread.Start();
		}
		
		private void Start()
		{
			int count;
			int mcount;
			Thread.Sleep(3000);
			mcount = libraries.Count + 2;
			label2.Invoke(new MethodInvoker(delegate {
				label2.Text = "Download files ...";
			}));
			count = 0;
			for (int i = 0; i < libraries.Count; i++) {
				count = 0;
				// Invoke blocks until the UI thread runs the delegate, so these lambdas read the
				// current i.
				label1.Invoke(new MethodInvoker(() => label1.Text = "Progress: " + (i + 1) + " / " + mcount));
				label2.Invoke(new MethodInvoker(() => label2.Text = "Check: " + libraries[i] + ".dll ..."));
				do {
					if (!File.Exists(libraries[i] + ".dll"))
					{
						label2.Invoke(new MethodInvoker(() => label2.Text = "Download: " + libraries[i] + ".dll ..."));
						DownloadFiles(libraries[i] + ".dll");
					}
					Thread.Sleep(200);
					// A missing local file yields "error read md5" and a failed fetch yields
					// "error get md5". The two error strings differ, so a failure on either side
					// counts as a mismatch.
					if (md5get(libraries[i] + ".md5") != md5sum(libraries[i] + ".dll"))
					{
						if (File.Exists(libraries[i] + ".dll")) {
							File.Delete(libraries[i] + ".dll");
						}
						count += 1;
						Thread.Sleep(1000);
						// count is reset for each library, so every file gets ten attempts, about
						// 1.2 s apart.
						if (count == 10)
						{
							MessageBox.Show("Error checking libraries!");
							Invoke(new MethodInvoker(Close));
							return;
						}
					} else break;
				} while (true);
				progressBar1.Invoke(new MethodInvoker(() => progressBar1.Value = i + 1));
			}
		
			count = 0;
			// This step must come before the plugin download, which writes into the folder.
			while (!Directory.Exists("platforms"))
			{
				count += 1;
				Directory.CreateDirectory("platforms");
				if (count == 10)
				{
					MessageBox.Show("Error create platforms directory!");
					Invoke(new MethodInvoker(Close));
					return;
				}
			}
			
			label1.Invoke(new MethodInvoker(delegate {
				label1.Text = "Progress: " + (mcount - 1) + " / " + mcount;
			}));
			label2.Invoke(new MethodInvoker(delegate {
				label2.Text = "Check: platforms/qwindows.dll ...";
			}));
			count = 0;
			while (true)
			{
				if (!File.Exists("platforms/qwindows.dll")) {
					label2.Invoke(new MethodInvoker(delegate {
						label2.Text = "Download: platforms/qwindows.dll ...";
					}));
					DownloadFiles("platforms/qwindows.dll");
				}
				Thread.Sleep(200);
				if (md5get("platforms/qwindows.md5") != md5sum("platforms/qwindows.dll"))
				{
					if (File.Exists("platforms/qwindows.dll")) {
						File.Delete("platforms/qwindows.dll");
					}
					count += 1;
					Thread.Sleep(1000);
					if (count == 10)
					{
						MessageBox.Show("Error checking libraries!");
						Invoke(new MethodInvoker(Close));
						return;
					}
				} else break;
			}
			progressBar1.Invoke(new MethodInvoker(delegate {
				progressBar1.Value = mcount - 1;
			}));
			
			label1.Invoke(new MethodInvoker(delegate {
				label1.Text = "Progress: " + mcount + " / " + mcount;
			}));
			count = 0;
			while (true)
			{
				if (!File.Exists(app)) {
					label2.Invoke(new MethodInvoker(delegate {
						label2.Text = "Download application: " + app + " ...";
					}));
					DownloadFiles(app);
				}
				Thread.Sleep(200);
				// The remote hash name is fixed and not derived from app, so changing app requires
				// changing it too.
				if (md5get("AeroGen.md5") != md5sum(app))
				{
					if (File.Exists(app)) {
						File.Delete(app);
					}
					count += 1;
					Thread.Sleep(1000);
					if (count == 10)
					{
						MessageBox.Show("Error checking " + app + "!");
						Invoke(new MethodInvoker(Close));
						return;
					}
				} else break;
			}
			progressBar1.Invoke(new MethodInvoker(delegate {
				progressBar1.Value = mcount;
			}));
			label2.Invoke(new MethodInvoker(delegate {
				label2.Text = "Run program and exit...";
			}));
			// The launched process is not awaited; the pause lets it start before the updater
			// closes.
			if (File.Exists(app)) {
				Process orun = new Process();
				orun.StartInfo.FileName = app;
				orun.Start();
				Thread.Sleep(2000);
			}
			else MessageBox.Show(app + " not found!");
			Invoke(new MethodInvoker(Close));
		}

		/// <summary>
		/// FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
		/// missing file returns the error string.
		/// </summary>
		private string md5sum(string filename) {
			string hash = "error read md5";
			using (var md5 = MD5.Create()) {
				try {
					using (var stream = File.OpenRead(filename)) {
						hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
					}
				}
				catch (IOException e) { }
			}
			return hash;
		}

		/// <summary>
		/// Exact string equality is used against the local digest, so the remote text must hold
		/// only the lowercase hex, with no whitespace.
		/// </summary>
		private string md5get(string filename) {
			string hash = "error";
			using (WebClient client = new WebClient()) {
				try {
					hash = client.DownloadString(website + filename + "?raw=true");
				} catch (WebException e) {
					hash = "error get md5";
				}
			}
			return hash;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar1.Location = new System.Drawing.Point(12, 69);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(254, 23);
			this.progressBar1.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 11);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(54, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Progress: ";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 39);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(73, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Initialization ...";
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(278, 104);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.progressBar1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Form1";
			this.Text = "AeroGen updater";
			this.Shown += new System.EventHandler(this.Form1_Shown);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		/// <summary>
		/// Nothing is added to this container, so it stays null; Dispose checks for that.
		/// </summary>
		private IContainer components = null;
		private ProgressBar progressBar1;
		private Label label1;
		private Label label2;
	}
}
