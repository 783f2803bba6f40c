/*
 * A Windows Forms window that captures text arriving on a serial port into a rich text box, and
 * can save, reopen, clear and print it. Serial I/O goes through Module's Sio calls, keyed by a
 * zero-based port number held in ActivePortNo. Enabling capture opens that port and starts a timer
 * whose Tick appends whatever was read. Auto Detect reuses the same timer: for each port that
 * opens, it sends 'L' from a helper thread, clears PortCheckIsDone and pumps messages until a Tick
 * reads the reply and records whether it contains "ITL". The checked port, baud and capture items
 * are tracked in three Selected fields that the click handlers swap.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace MkeyReport
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Returns the id of the pressed button, which mnuFile_Click compares with IDYES and
		/// IDCANCEL.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "MessageBox")]
		static extern unsafe int MessageBoxA(void *hWnd, string lpText, string lpCaption, uint uType);

		private const uint	MB_YESNOCANCEL = 3;
		private const int	IDYES = 6, IDCANCEL = 2;
		private const int	VK_INSERT = 0x2D;
		private const uint	KEYEVENTF_EXTENDEDKEY = 1, KEYEVENTF_KEYUP = 2;
		/// <summary>
		/// COM_PORTS bounds the ports 0 to 15 that are probed. ID_REPLY_TICKS makes timer_Tick read
		/// on the fifth tick of an ID check, about 500 ms at the timer's default 100 ms interval.
		/// </summary>
		private const int	COM_PORTS = 16, ID_REPLY_TICKS = 5;

		public static bool	PortOK;

		/// <summary>
		/// PortCheckIsDone false turns the next read into an ID check instead of capture, and
		/// timer_Tick sets it back after that one read.
		/// </summary>
		private bool	PortCheckIsDone = true, ITLFoundByAuto = false;
		/// <summary>
		/// ActivePortNo is the zero-based port that the timer reads and that Dispose releases.
		/// </summary>
		private int	timerCnt, ActivePortNo = 0;
		private MainMenu	mnuMain;
		private System.Windows.Forms.Timer		timer;
		private MenuItem	mnuAutoDetect;
		/// <summary>
		/// Created anew for each print, so printing starts at the first line, and consumed across
		/// PrintPage calls so each page continues from the previous one.
		/// </summary>
		private System.IO.StringReader	streamToPrint;
		private MenuItem 	mnuFile;
		private MenuItem 		mnuFileOpen;
		private MenuItem 		mnuFileSave;
		private MenuItem 		mnuFileFlush;
		private MenuItem 		mnuFilePrint;
		private MenuItem 		mnuExit;
		private OpenFileDialog 	DlgOpenFile;
		private SaveFileDialog 	DlgSaveFile;
		private PrintDialog 	DlgPrint;
		private PrintDocument 		toPrintDoc;
		private MenuItem 	mnuCapture;
		private MenuItem 		mnuCapEnable;
		private MenuItem 		mnuCapDisable;
			private MenuItem		mnuCaptureSelected;
		private MenuItem 	mnuSetting;
		private MenuItem 		mnuPort;
		private MenuItem 			mnuPortItem1;
			private MenuItem			mnuPortSelected;
		private MenuItem 		mnuBaud;
		private MenuItem 			mnuBaud96;
		private MenuItem 			mnuBaud192;
		private MenuItem 			mnuBaud384;
		private MenuItem 			mnuBaud576;
			private MenuItem			mnuBaudSelected;
		private	MenuItem		mnuGoOffline;
		private MenuItem 	mnuHelp;
		private MenuItem 		mnuHelpGen;
		private MenuItem			mnuHelpGen950C;
		private MenuItem			mnuHelpGen950;
		private MenuItem 		mnuHelpReport;
		private MenuItem 		mnuHelpAbout;
		private RichTextBox		txtStatus;
		private System.ComponentModel.IContainer components;
		private RichTextBox 	txtCapScreen;

		public MainForm()
		{
			InitializeComponent();
			// The handlers uncheck the old selection through these fields, so they must start at
			// the items the designer checks.
			mnuPortSelected		= mnuPortItem1;
			mnuBaudSelected		= mnuBaud96;
			mnuCaptureSelected	= mnuCapDisable;
		}

		protected override void Dispose(bool disposing)
		{
			// The active port is released on every dispose, with or without capture running.
			Module.SioDone(ActivePortNo);

			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.mnuMain = new System.Windows.Forms.MainMenu();
			this.mnuFile = new System.Windows.Forms.MenuItem();
			this.mnuFileOpen = new System.Windows.Forms.MenuItem();
			this.mnuFileSave = new System.Windows.Forms.MenuItem();
			this.mnuFileFlush = new System.Windows.Forms.MenuItem();
			this.mnuFilePrint = new System.Windows.Forms.MenuItem();
			this.mnuExit = new System.Windows.Forms.MenuItem();
			this.mnuCapture = new System.Windows.Forms.MenuItem();
			this.mnuCapEnable = new System.Windows.Forms.MenuItem();
			this.mnuCapDisable = new System.Windows.Forms.MenuItem();
			this.mnuSetting = new System.Windows.Forms.MenuItem();
			this.mnuPort = new System.Windows.Forms.MenuItem();
			this.mnuPortItem1 = new System.Windows.Forms.MenuItem();
			this.mnuBaud = new System.Windows.Forms.MenuItem();
			this.mnuBaud96 = new System.Windows.Forms.MenuItem();
			this.mnuBaud192 = new System.Windows.Forms.MenuItem();
			this.mnuBaud384 = new System.Windows.Forms.MenuItem();
			this.mnuBaud576 = new System.Windows.Forms.MenuItem();
			this.mnuAutoDetect = new System.Windows.Forms.MenuItem();
			this.mnuGoOffline = new System.Windows.Forms.MenuItem();
			this.mnuHelp = new System.Windows.Forms.MenuItem();
			this.mnuHelpGen = new System.Windows.Forms.MenuItem();
			this.mnuHelpGen950C = new System.Windows.Forms.MenuItem();
			this.mnuHelpGen950 = new System.Windows.Forms.MenuItem();
			this.mnuHelpReport = new System.Windows.Forms.MenuItem();
			this.mnuHelpAbout = new System.Windows.Forms.MenuItem();
			this.DlgOpenFile = new System.Windows.Forms.OpenFileDialog();
			this.DlgSaveFile = new System.Windows.Forms.SaveFileDialog();
			this.txtStatus = new System.Windows.Forms.RichTextBox();
			this.txtCapScreen = new System.Windows.Forms.RichTextBox();
			this.DlgPrint = new System.Windows.Forms.PrintDialog();
			this.toPrintDoc = new System.Drawing.Printing.PrintDocument();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// mnuMain
			// 
			this.mnuMain.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.mnuFile,
																					this.mnuCapture,
																					this.mnuSetting,
																					this.mnuHelp});
			// 
			// mnuFile
			// 
			this.mnuFile.DefaultItem = true;
			this.mnuFile.Index = 0;
			this.mnuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.mnuFileOpen,
																					this.mnuFileSave,
																					this.mnuFileFlush,
																					this.mnuFilePrint,
																					this.mnuExit});
			this.mnuFile.Text = "&File";
			// 
			// mnuFileOpen
			// 
			this.mnuFileOpen.Index = 0;
			this.mnuFileOpen.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
			this.mnuFileOpen.Text = "&Open Captured File";
			this.mnuFileOpen.Click += new System.EventHandler(this.mnuFile_Click);
			// 
			// mnuFileSave
			// 
			this.mnuFileSave.Index = 1;
			this.mnuFileSave.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.mnuFileSave.Text = "&Save Capture to File";
			this.mnuFileSave.Click += new System.EventHandler(this.mnuFile_Click);
			// 
			// mnuFileFlush
			// 
			this.mnuFileFlush.Index = 2;
			this.mnuFileFlush.Shortcut = System.Windows.Forms.Shortcut.CtrlF;
			this.mnuFileFlush.Text = "&Flush Capture Screen";
			this.mnuFileFlush.Click += new System.EventHandler(this.mnuFile_Click);
			// 
			// mnuFilePrint
			// 
			this.mnuFilePrint.Index = 3;
			this.mnuFilePrint.Shortcut = System.Windows.Forms.Shortcut.CtrlP;
			this.mnuFilePrint.Text = "Print Master Key Report";
			this.mnuFilePrint.Click += new System.EventHandler(this.mnuFile_Click);
			// 
			// mnuExit
			// 
			this.mnuExit.Index = 4;
			this.mnuExit.Shortcut = System.Windows.Forms.Shortcut.CtrlX;
			this.mnuExit.Text = "E&xit";
			this.mnuExit.Click += new System.EventHandler(this.mnuFile_Click);
			// 
			// mnuCapture
			// 
			this.mnuCapture.DefaultItem = true;
			this.mnuCapture.Index = 1;
			this.mnuCapture.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.mnuCapEnable,
																					  this.mnuCapDisable});
			this.mnuCapture.Text = "&Capture";
			// 
			// mnuCapEnable
			// 
			this.mnuCapEnable.Index = 0;
			this.mnuCapEnable.Shortcut = System.Windows.Forms.Shortcut.CtrlE;
			this.mnuCapEnable.Text = "&Enable Capture";
			this.mnuCapEnable.Click += new System.EventHandler(this.mnuCapture_Click);
			// 
			// mnuCapDisable
			// 
			this.mnuCapDisable.Checked = true;
			this.mnuCapDisable.DefaultItem = true;
			this.mnuCapDisable.Enabled = false;
			this.mnuCapDisable.Index = 1;
			this.mnuCapDisable.Shortcut = System.Windows.Forms.Shortcut.CtrlD;
			this.mnuCapDisable.Text = "&Disable Capture";
			this.mnuCapDisable.Click += new System.EventHandler(this.mnuCapture_Click);
			// 
			// mnuSetting
			// 
			this.mnuSetting.DefaultItem = true;
			this.mnuSetting.Index = 2;
			this.mnuSetting.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.mnuPort,
																					  this.mnuBaud,
																					  this.mnuAutoDetect,
																					  this.mnuGoOffline});
			this.mnuSetting.Text = "&Settings";
			// 
			// mnuPort
			// 
			this.mnuPort.Index = 0;
			this.mnuPort.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.mnuPortItem1});
			this.mnuPort.Text = "Port";
			this.mnuPort.Select += new System.EventHandler(this.mnuPort_Select);
			// 
			// mnuPortItem1
			// 
			this.mnuPortItem1.Checked = true;
			this.mnuPortItem1.DefaultItem = true;
			this.mnuPortItem1.Index = 0;
			this.mnuPortItem1.Text = "COM1";
			this.mnuPortItem1.Click += new System.EventHandler(this.mnuPortItem_Click);
			// 
			// mnuBaud
			// 
			this.mnuBaud.Index = 1;
			this.mnuBaud.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.mnuBaud96,
																					this.mnuBaud192,
																					this.mnuBaud384,
																					this.mnuBaud576});
			this.mnuBaud.Text = "Baud";
			// 
			// mnuBaud96
			// 
			this.mnuBaud96.Checked = true;
			this.mnuBaud96.DefaultItem = true;
			this.mnuBaud96.Index = 0;
			this.mnuBaud96.Text = "9600";
			this.mnuBaud96.Click += new System.EventHandler(this.mnuBaud_Click);
			// 
			// mnuBaud192
			// 
			this.mnuBaud192.Enabled = false;
			this.mnuBaud192.Index = 1;
			this.mnuBaud192.Text = "19200";
			this.mnuBaud192.Click += new System.EventHandler(this.mnuBaud_Click);
			// 
			// mnuBaud384
			// 
			this.mnuBaud384.Enabled = false;
			this.mnuBaud384.Index = 2;
			this.mnuBaud384.Text = "38400";
			this.mnuBaud384.Click += new System.EventHandler(this.mnuBaud_Click);
			// 
			// mnuBaud576
			// 
			this.mnuBaud576.Enabled = false;
			this.mnuBaud576.Index = 3;
			this.mnuBaud576.Text = "57600";
			this.mnuBaud576.Click += new System.EventHandler(this.mnuBaud_Click);
			// 
			// mnuAutoDetect
			// 
			this.mnuAutoDetect.Index = 2;
			this.mnuAutoDetect.Text = "Auto Detect";
			this.mnuAutoDetect.Click += new System.EventHandler(this.mnuAutoDetect_Click);
			// 
			// mnuGoOffline
			// 
			this.mnuGoOffline.Index = 3;
			this.mnuGoOffline.Text = "Go Offline";
			this.mnuGoOffline.Click += new System.EventHandler(this.mnuGoOffline_Click);
			// 
			// mnuHelp
			// 
			this.mnuHelp.DefaultItem = true;
			this.mnuHelp.Index = 3;
			this.mnuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.mnuHelpGen,
																					this.mnuHelpReport,
																					this.mnuHelpAbout});
			this.mnuHelp.Text = "&Help";
			// 
			// mnuHelpGen
			// 
			this.mnuHelpGen.Index = 0;
			this.mnuHelpGen.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.mnuHelpGen950C,
																					   this.mnuHelpGen950});
			this.mnuHelpGen.Text = "ITL Master Key Generation";
			// 
			// mnuHelpGen950C
			// 
			this.mnuHelpGen950C.Index = 0;
			this.mnuHelpGen950C.Shortcut = System.Windows.Forms.Shortcut.CtrlH;
			this.mnuHelpGen950C.Text = "ITL 950C Master Key";
			this.mnuHelpGen950C.Click += new System.EventHandler(this.mnuHelp_Click);
			// 
			// mnuHelpGen950
			// 
			this.mnuHelpGen950.Index = 1;
			this.mnuHelpGen950.Shortcut = System.Windows.Forms.Shortcut.CtrlM;
			this.mnuHelpGen950.Text = "ITL 950  Master Key";
			this.mnuHelpGen950.Click += new System.EventHandler(this.mnuHelp_Click);
			// 
			// mnuHelpReport
			// 
			this.mnuHelpReport.Index = 1;
			this.mnuHelpReport.Shortcut = System.Windows.Forms.Shortcut.CtrlR;
			this.mnuHelpReport.Text = "Master Key Report Print Form";
			this.mnuHelpReport.Click += new System.EventHandler(this.mnuHelp_Click);
			// 
			// mnuHelpAbout
			// 
			this.mnuHelpAbout.Index = 2;
			this.mnuHelpAbout.Shortcut = System.Windows.Forms.Shortcut.CtrlA;
			this.mnuHelpAbout.Text = "&About";
			this.mnuHelpAbout.Click += new System.EventHandler(this.mnuHelp_Click);
			// 
			// DlgOpenFile
			// 
			this.DlgOpenFile.Title = "Open Captured File";
			this.DlgOpenFile.FileOk += new CancelEventHandler(this.DlgOpenFile_FileOk);
			// 
			// DlgSaveFile
			// 
			this.DlgSaveFile.Title = "Save Capture to File";
			this.DlgSaveFile.FileOk += new CancelEventHandler(this.DlgSaveFile_FileOk);
			// 
			// txtStatus
			// 
			this.txtStatus.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtStatus.ForeColor = System.Drawing.Color.Blue;
			this.txtStatus.ImeMode = System.Windows.Forms.ImeMode.Off;
			this.txtStatus.Location = new System.Drawing.Point(0, 361);
			this.txtStatus.Name = "txtStatus";
			this.txtStatus.ReadOnly = true;
			this.txtStatus.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
			this.txtStatus.Size = new System.Drawing.Size(674, 26);
			this.txtStatus.TabIndex = 2;
			this.txtStatus.TabStop = false;
			this.txtStatus.Text = "ITL Machine is OFFLINE. Select Enable in Capture menu to connect to Machine.";
			// 
			// txtCapScreen
			// 
			this.txtCapScreen.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtCapScreen.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtCapScreen.ImeMode = System.Windows.Forms.ImeMode.Off;
			this.txtCapScreen.Location = new System.Drawing.Point(0, 0);
			this.txtCapScreen.Name = "txtCapScreen";
			this.txtCapScreen.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.ForcedVertical;
			this.txtCapScreen.Size = new System.Drawing.Size(674, 361);
			this.txtCapScreen.TabIndex = 3;
			this.txtCapScreen.Text = "";
			this.txtCapScreen.Enter += new System.EventHandler(this.txtCapScreen_Enter);
			// 
			// toPrintDoc
			// 
			this.toPrintDoc.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.toPrintDoc_PrintPage);
			// 
			// timer
			// 
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
			this.ClientSize = new System.Drawing.Size(674, 386);
			this.Controls.Add(this.txtCapScreen);
			this.Controls.Add(this.txtStatus);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.Menu = this.mnuMain;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ITL950 Master Key Capture-Viewer";
			this.ResumeLayout(false);
		}
		#endregion

		#region ITL950
		/// <summary>
		/// The port number is read back from the thread name, which mnuAutoDetect_Click sets before
		/// starting the thread.
		/// </summary>
		public static void SendIdCmdToComPort()
		{
			Module.SioPutc(int.Parse(Thread.CurrentThread.Name), (sbyte)'L');
			PortOK = true;
		}

		/// <summary>
		/// One handler serves every File item, told apart by sender; Exit is the final else.
		/// </summary>
		private unsafe void mnuFile_Click(object sender, System.EventArgs e)
		{
			if ( sender == mnuFileOpen )
			{
				DlgOpenFile.ShowDialog();
			}
			else if( sender == mnuFileSave )
			{
				// Save is offered only when the screen has text that changed since the last open
				// or save.
				if( txtCapScreen.Text != "" && txtCapScreen.Modified == true )
				{
					// The save name defaults to the file last opened, which is empty after a
					// flush.
					DlgSaveFile.FileName = DlgOpenFile.FileName;
					DlgSaveFile.ShowDialog();
				}
			}
			else if( sender == mnuFileFlush )
			{
				if( txtCapScreen.Text != "" )
				{
					txtCapScreen.Clear();
					DlgOpenFile.FileName = "";
				}
			}
			else if( sender == mnuFilePrint )
			{
				if( txtCapScreen.Text != "" )
				{
					streamToPrint = new System.IO.StringReader(txtCapScreen.Text);
					DlgPrint.Document = toPrintDoc;
					if (DlgPrint.ShowDialog() == DialogResult.OK)
					  toPrintDoc.Print();
				}
			}
			else 
			{
				// Yes opens the save dialog and its result replaces ret, and DialogResult.Cancel
				// is 2 like IDCANCEL, so cancelling that dialog also stops the exit; No exits
				// without saving.
				if ( txtCapScreen.Modified == true )
				{
					int	ret = MessageBoxA (null, "Save the modified Capture to File?", "Master Key Capture-Viewer", MB_YESNOCANCEL);
					if ( ret == IDYES )
						ret = (int)DlgSaveFile.ShowDialog();
					if ( ret == IDCANCEL )
						return;
				}
            
				Application.Exit();
			}
		}

		private void DlgOpenFile_FileOk(object sender, CancelEventArgs e)
		{
			// LoadFile and SaveFile with only a path use rich text format, so files written by
			// Save reopen here. Resetting Modified prevents a save prompt for an unchanged file.
			txtCapScreen.LoadFile(DlgOpenFile.FileName);
			txtCapScreen.Modified = false;
		}

		private void DlgSaveFile_FileOk(object sender, CancelEventArgs e)
		{
			txtCapScreen.SaveFile(DlgSaveFile.FileName);
			txtCapScreen.Modified = false;
		}

		private void toPrintDoc_PrintPage(object sender, PrintPageEventArgs e)
		{
			string lineToPrint = null;
			// For example, a 900-unit margin height and a 15-unit font give 60 lines per page.
			float linesPerPage = (float)e.MarginBounds.Height / txtCapScreen.Font.Height;
			int i = 0;

			lineToPrint = streamToPrint.ReadLine();
			while (i < linesPerPage && lineToPrint != null)
			{
				// Lines are placed 75 units from the top and left, not at the margin bounds.
				float yPos = txtCapScreen.Font.Height * i + 75;
				e.Graphics.DrawString (lineToPrint, txtCapScreen.Font, Brushes.Black, 75, yPos, new StringFormat());
				i++;
				// No further line is read once the page is full, so the next page begins with the
				// line after the last one printed and nothing is skipped.
				if (i < linesPerPage)  
					lineToPrint = streamToPrint.ReadLine();
			}

			// Another page is requested only when the reader still holds a line for it.
			if (streamToPrint.Peek() != -1)
			  e.HasMorePages = true;
			else
			  e.HasMorePages = false;
		}

		/// <summary>
		/// The text of the checked port item is what Capture Enable parses into the port number.
		/// </summary>
		private void mnuPortItem_Click(object sender, System.EventArgs e)
		{
			if ( mnuPortSelected != (sender as MenuItem) )
			{
				mnuPortSelected.Checked		= false;
				mnuPortSelected.DefaultItem	= false;
				mnuPortSelected = (sender as MenuItem);
				mnuPortSelected.Checked 	= true;
				mnuPortSelected.DefaultItem	= true;
			}
		}

		/// <summary>
		/// The checked item's text, for example "9600", is parsed as the rate in OpenComPort.
		/// </summary>
		private void mnuBaud_Click(object sender, System.EventArgs e)
		{
			if ( mnuBaudSelected != (sender as MenuItem) )
			{
				mnuBaudSelected.Checked		= false;
				mnuBaudSelected.DefaultItem	= false;
				mnuBaudSelected = (sender as MenuItem);
				mnuBaudSelected.Checked 	= true;
				mnuBaudSelected.DefaultItem	= true;
			}
		}

		/// <summary>
		/// Only the 9600 item is switched along with the port items; the other baud items keep
		/// their own state.
		/// </summary>
		private void ComBaudSelectEnable (bool SelectEnable)
		{
			int i, c = mnuPort.MenuItems.Count;
			for ( i = 0; i < c; i ++ )
				mnuPort.MenuItems[i].Enabled = SelectEnable;

			mnuBaud96.Enabled = SelectEnable;
		}

		// Opens the port at the checked baud; a port that fails either step is released.
		private bool OpenComPort(int PortNo)
		{
			// A reset with 1024-byte buffers must succeed before the baud is set, and a negative
			// result from either call counts as failure.
			if ( Module.SioReset(PortNo, 1024, 1024) < 0 || Module.SioBaud(PortNo, uint.Parse(mnuBaudSelected.Text)) < 0 )
			{
				Module.SioDone(PortNo);
				return false;
			}
			return true;
		}

		private void mnuCapture_Click(object sender, System.EventArgs e)
		{
			// Picking the mode already in effect does nothing, so the Disable calls from Go
			// Offline and Auto Detect are no-ops when capture is already off.
			if ( mnuCaptureSelected == (sender as MenuItem) )
				return;

			if ( sender == mnuCapEnable )
			{
				// COMn is port n-1.
				ActivePortNo = int.Parse(mnuPortSelected.Text.Substring(3)) - 1;
				if ( !OpenComPort(ActivePortNo) )
				{
					// On failure, the capture selection and the enabled port items stay as they
					// were.
					txtStatus.Text = mnuPortSelected.Text + " can't be opened. ITL Machine is OFFLINE.";
					return;
				}
				timer.Start();
				txtStatus.Text = "ITL Machine is ONLINE on " + mnuPortSelected.Text + " at " + mnuBaudSelected.Text + " baud.";
			}
			else
			{
				timer.Stop();
				Module.SioDone(ActivePortNo);
				txtStatus.Text = "ITL Machine is OFFLINE. Select Enable in Capture menu to connect to Machine.";
			}

			// The newly chosen item becomes checked and disabled and the other one enabled, so
			// only the opposite action can be picked.
			mnuCaptureSelected.Checked		= false;
			mnuCaptureSelected.DefaultItem	= false;
			mnuCaptureSelected.Enabled		= true;
			mnuCaptureSelected = (sender as MenuItem);
			mnuCaptureSelected.Checked		= true;
			mnuCaptureSelected.DefaultItem	= true;
			mnuCaptureSelected.Enabled		= false;
			ComBaudSelectEnable (sender == mnuCapDisable);
		}

		private unsafe void timer_Tick(object sender, System.EventArgs e)
		{
			// While Auto Detect waits for the reply to the ID command, the port is read only once
			// the machine has had some ticks to send the whole reply.
			if ( !PortCheckIsDone && ++timerCnt < ID_REPLY_TICKS )
				return;

			// One byte beyond the 1024 read leaves room for the terminator, and a zero or negative
			// count yields an empty string.
			sbyte* buf = stackalloc sbyte[1025];
			int n = Module.SioGets(ActivePortNo, buf, 1024);
			buf[n > 0 ? n : 0] = 0;
			if ( !PortCheckIsDone )
			{
				// Any read, even an empty one, ends the check, so a silent port fails after a
				// single read.
				ITLFoundByAuto = new string(buf).Contains("ITL");
				PortCheckIsDone = true;
			}
			else if ( n > 0 )
			{
				// Text is appended as it arrives, so a report split across ticks joins up on
				// screen.
				txtCapScreen.AppendText(new string(buf));
				txtCapScreen.Modified = true;
			}
		}

		private void mnuPort_Select(object sender, System.EventArgs e)
		{
			// While capturing, the port is held and the items stay disabled as they are.
			if ( mnuCaptureSelected == mnuCapEnable )
				return;

			// Only ports that reset successfully are listed, each released at once. The selected
			// item and COM1's designer item are reused so mnuPortSelected keeps pointing at a
			// listed item.
			mnuPort.MenuItems.Clear();
			for ( int i = 0; i < COM_PORTS; i ++ )
			{
				if ( Module.SioReset(i, 1024, 1024) < 0 )
					continue;
				Module.SioDone(i);

				string name = "COM" + (i + 1);
				if ( name == mnuPortSelected.Text )
					mnuPort.MenuItems.Add(mnuPortSelected);
				else if ( i == 0 )
					mnuPort.MenuItems.Add(mnuPortItem1);
				else
					mnuPort.MenuItems.Add(name, new System.EventHandler(mnuPortItem_Click));
			}
		}

		private void mnuAutoDetect_Click(object sender, System.EventArgs e)
		{
			// Capture is stopped first so that no port is held while probing.
			mnuCapture_Click (mnuCapDisable, e);
			ITLFoundByAuto = false;
			for ( int i = 0; i < COM_PORTS && !ITLFoundByAuto; i ++ )
			{
				if ( !OpenComPort(i) )
					continue;
				Module.SioRxClear(i);
				ActivePortNo = i;

				Thread IdThread = new Thread(new ThreadStart(SendIdCmdToComPort));
				IdThread.Name = i.ToString();
				IdThread.Start();
				// Join makes the ID command go out before the read is scheduled.
				IdThread.Join();

				PortCheckIsDone = false;
				timerCnt = 0;
				timer.Start();
				while ( !PortCheckIsDone )
				{
					// DoEvents lets the timer's Tick run on this UI thread while the loop waits.
					Application.DoEvents();
					Thread.Sleep(10);
				}
				timer.Stop();
				// ActivePortNo still holds the found port after it is released here, and it names
				// the port below.
				Module.SioDone(i);
			}

			if ( ITLFoundByAuto )
			{
				string name = "COM" + (ActivePortNo + 1);
				// The Port menu is rebuilt so that the found port has an item to check.
				mnuPort_Select (mnuPort, e);
				foreach ( MenuItem item in mnuPort.MenuItems )
					if ( item.Text == name )
						mnuPortItem_Click (item, e);
				txtStatus.Text = "ITL Machine found on " + name + ". Select Enable in Capture menu to connect to Machine.";
			}
			else
				txtStatus.Text = "No ITL Machine found on any port. The port setting is unchanged.";
		}

		private unsafe void mnuHelp_Click(object sender, System.EventArgs e)
		{
			string	capture = " Master Key report:\n\n"
				+ "1. Connect the machine to a COM port of this computer.\n"
				+ "2. Pick that port in Settings > Port, or let Settings > Auto Detect find it.\n"
				+ "3. Select Enable in the Capture menu; the status line shows the port and baud.\n"
				+ "4. Have the machine send its Master Key report; it appears on the capture screen.\n"
				+ "5. Save it with File > Save Capture to File, or print it.";
			string	text;

			if ( sender == mnuHelpGen950C )
				text = "To capture an ITL 950C" + capture;
			else if ( sender == mnuHelpGen950 )
				text = "To capture an ITL 950" + capture;
			else if ( sender == mnuHelpReport )
				text = "File > Print Master Key Report prints the capture screen as it stands:\n"
					+ "each line of the screen is one printed line in the screen's font,\n"
					+ "as many lines as fit on a page, going on to further pages.";
			else
				text = "ITL950 Master Key Capture-Viewer, version " + Application.ProductVersion + "\n\n"
					+ "Captures the Master Key report of an ITL 950 or 950C from a serial port,\n"
					+ "and saves, opens and prints it.";

			// The caption is the clicked item's text with its & accelerator marks removed.
			MessageBoxA (null, text, (sender as MenuItem).Text.Replace("&", ""), 0);
		}

		private void mnuGoOffline_Click(object sender, System.EventArgs e)
		{
			// Going offline is the same as choosing Disable Capture.
			mnuCapture_Click (mnuCapDisable, e);
		}

		private void txtCapScreen_Enter(object sender, System.EventArgs e)
		{
			// Sends an Insert key press and then a release, both flagged as extended, each time
			// the capture box gains focus.
			Module.keybd_event(VK_INSERT, 0, KEYEVENTF_EXTENDEDKEY , 0);
			Module.keybd_event(VK_INSERT, 0, KEYEVENTF_KEYUP | KEYEVENTF_EXTENDEDKEY, 0);
		}
		#endregion
	}
}
