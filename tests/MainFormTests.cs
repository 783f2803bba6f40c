/*
 * Drives MainForm without showing it, through reflection. Get reads private fields, and Click
 * invokes private event handlers the way menu clicks would. Each test instance gets its own temp
 * directory, and DCONIO_DEVICE points COM device names into it, so the only ports are the files
 * and links the test creates there. Serial devices come from child processes: the itl950 program
 * on COM3, or a python pty that never answers. Device waits for the child's ready line, so the
 * port exists before the form probes it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MkeyReport;
using Xunit;

public class MainFormTests : IDisposable
{
	/// <summary>
	/// Unique for each test instance, so runs never share device files; Dispose deletes it
	/// recursively.
	/// </summary>
	readonly string dir = Path.Combine(Path.GetTempPath(), "mkey-" + Guid.NewGuid().ToString("N"));
	readonly MainForm form = new MainForm();

	public MainFormTests()
	{
		Directory.CreateDirectory(dir);
		// SilentPort writes ttyS(com-1) for the %d, so COM1 maps to ttyS0, COM2 to ttyS1 and COM4
		// to ttyS3.
		Environment.SetEnvironmentVariable("DCONIO_DEVICE", Path.Combine(dir, "ttyS%d"));
	}

	public void Dispose()
	{
		// The form goes first so any port it opened is released before the directory holding its
		// device files is deleted.
		form.Dispose();
		Directory.Delete(dir, true);
	}

	/// <summary>
	/// A misspelt name makes GetField return null, and the call then throws NullReferenceException.
	/// </summary>
	static T Get<T>(object o, string name) =>
		(T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

	// The sender is a menu item, or the name of the form's field that holds it.
	void Click(string handler, object sender, EventArgs e = null) =>
		typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(form, new[] { sender is string name ? Get<MenuItem>(form, name) : sender, e ?? EventArgs.Empty });

	// Settings > Port as the user opens it, then a click on the port's item.
	void PickPort(string name)
	{
		// Opening the menu runs mnuPort_Select, which fills the port items; the lookup on the next
		// line needs them, and Single throws unless exactly one item has that text.
		Click("mnuPort_Select", "mnuPort");
		Click("mnuPortItem_Click", Get<MenuItem>(form, "mnuPort").MenuItems.Cast<MenuItem>().Single(m => m.Text == name));
	}

	RichTextBox Screen => Get<RichTextBox>(form, "txtCapScreen");
	string Status => Get<RichTextBox>(form, "txtStatus").Text;

	/// <summary>
	/// Polls up to 500 times at 10 ms each, about five seconds, running queued messages and timer
	/// ticks between checks. On timeout it returns silently, so the assertions after it report the
	/// failure.
	/// </summary>
	static void Pump(Func<bool> until)
	{
		for (int i = 0; i < 500 && !until(); i++)
		{
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	// The ITL 950 stand-in on a COM port, or with python a port that opens and never answers;
	// each prints a line once its port is there.
	Process Device(string file, string args)
	{
		// Stdin is redirected so a test can prompt the child with a newline or end it by closing
		// stdin.
		var p = Process.Start(new ProcessStartInfo(file, args)
		{
			UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
		});
		// Blocks until the ready line; a child that dies first gives null here.
		p.StandardOutput.ReadLine();
		return p;
	}

	Process Machine(string report) =>
		Device(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "itl950"), "COM3 " + report);

	/// <summary>
	/// The python child links its pty's slave end to the device path for the COM number, then
	/// blocks reading stdin. Closing stdin or calling Kill ends it.
	/// </summary>
	Process SilentPort(int com) =>
		Device("python3", "-c \"import os,pty,sys; m,s=pty.openpty(); os.symlink(os.ttyname(s), sys.argv[1]); print(1, flush=True); sys.stdin.read()\" "
			+ Path.Combine(dir, "ttyS" + (com - 1)));

	[Fact]
	public unsafe void SecondInstanceIsRefusedUntilTheFirstEnds()
	{
		CLimitSingleInstance first, second, third;
		// A unique NUL-terminated ASCII name keeps this test from colliding with a running program
		// or another test; fixed pins the bytes for the pointer calls.
		fixed (byte* name = Encoding.ASCII.GetBytes("MkeyReport test " + Guid.NewGuid().ToString("N") + "\0"))
		{
			Module.ConstructLimitSingleInstance(&first, (sbyte*)name);
			Module.ConstructLimitSingleInstance(&second, (sbyte*)name);
			// The first holder sees no other instance (0), and the second sees the first (1).
			Assert.Equal(0, Module.IsAnotherInstanceRunning(&first));
			Assert.Equal(1, Module.IsAnotherInstanceRunning(&second));
			Module.DestroyLimitSingleInstance(&second);
			Module.DestroyLimitSingleInstance(&first);
			// Once both are destroyed the name is free again, so a fresh instance sees none.
			Module.ConstructLimitSingleInstance(&third, (sbyte*)name);
			Assert.Equal(0, Module.IsAnotherInstanceRunning(&third));
			Module.DestroyLimitSingleInstance(&third);
		}
	}

	[Fact]
	public void OpenAfterSaveGivesBackTheTextUnmodified()
	{
		string file = Path.Combine(dir, "report.rtf");
		Screen.Text = "MASTER KEY REPORT\nKEY AA  2-4-1";
		Screen.Modified = true;
		Get<SaveFileDialog>(form, "DlgSaveFile").FileName = file;
		// The FileOk handler is called directly with the path preset on the dialog, so no dialog
		// appears; after writing it must clear Modified.
		Click("DlgSaveFile_FileOk", null, new System.ComponentModel.CancelEventArgs());
		Assert.False(Screen.Modified);

		Screen.Clear();
		Screen.Modified = true;
		Get<OpenFileDialog>(form, "DlgOpenFile").FileName = file;
		Click("DlgOpenFile_FileOk", null, new System.ComponentModel.CancelEventArgs());
		// TrimEnd allows for a trailing newline the RTF round trip may add.
		Assert.Equal("MASTER KEY REPORT\nKEY AA  2-4-1", Screen.Text.TrimEnd('\n'));
		Assert.False(Screen.Modified);
	}

	[Fact]
	public void SaveIsOfferedOnlyForModifiedTextWithTheLastOpenedName()
	{
		// Each dialog that opens is counted and cancelled.
		int shown = 0;
		// A WinForms timer only ticks while messages are pumped, which a modal dialog's own loop
		// does, so this closes the dialog from inside that loop.
		var closer = new System.Windows.Forms.Timer { Interval = 100 };
		closer.Tick += (s, e) =>
		{
			foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
			{
				shown++;
				f.Close();
			}
		};
		closer.Start();
		Get<OpenFileDialog>(form, "DlgOpenFile").FileName = Path.Combine(dir, "opened.rtf");
		Screen.Text = "KEY AA";
		Screen.Modified = false;
		Click("mnuFile_Click", "mnuFileSave");
		// For unmodified text, the save command shows nothing.
		Assert.Equal(0, shown);

		Screen.Modified = true;
		Click("mnuFile_Click", "mnuFileSave");
		closer.Stop();
		Assert.Equal(1, shown);
		// The save dialog is seeded with the name last set in the open dialog.
		Assert.Equal(Path.Combine(dir, "opened.rtf"), Get<SaveFileDialog>(form, "DlgSaveFile").FileName);
	}

	[Fact]
	public void FlushClearsTheScreenAndForgetsTheFileName()
	{
		Screen.Text = "KEY AA";
		Get<OpenFileDialog>(form, "DlgOpenFile").FileName = Path.Combine(dir, "opened.rtf");
		Click("mnuFile_Click", "mnuFileFlush");
		// Flush must empty both the screen and the open dialog's remembered name.
		Assert.Equal("", Screen.Text);
		Assert.Equal("", Get<OpenFileDialog>(form, "DlgOpenFile").FileName);
	}

	[Fact]
	public void PrintingGoesOnToFurtherPagesWithoutLosingALine()
	{
		// Three lines fit a page; the lines are digits, so the next character to read tells which
		// line the next page starts with.
		typeof(MainForm).GetField("streamToPrint", BindingFlags.NonPublic | BindingFlags.Instance)
			.SetValue(form, new StringReader("0\n1\n2\n3\n4\n5\n6"));
		var reader = Get<StringReader>(form, "streamToPrint");
		var margins = new Rectangle(75, 75, 600, Screen.Font.Height * 3);
		var next = new System.Collections.Generic.List<int>();
		using (var page = new Bitmap(700, 900))
		using (var g = Graphics.FromImage(page))
		{
			PrintPageEventArgs e;
			do
			{
				e = new PrintPageEventArgs(g, margins, new Rectangle(0, 0, 700, 900), null);
				Click("toPrintDoc_PrintPage", Get<PrintDocument>(form, "toPrintDoc"), e);
				// Peek gives the next unread character's code, or -1 at the end. The char literals
				// in the expected array convert to those codes, and the Count limit stops a loop
				// that never ends.
				next.Add(reader.Peek());
			} while (e.HasMorePages && next.Count < 10);
		}
		Assert.Equal(new[] { '3', '6', -1 }, next.ToArray());
	}

	[Fact]
	public void HelpAndExitAskThroughMessageBoxesAndCancelKeepsTheProgramOpen()
	{
		// xmessage is replaced by a script that keeps its arguments and presses Cancel (2).
		string xmessage = Path.Combine(dir, "xmessage"), path = Environment.GetEnvironmentVariable("PATH");
		// The script appends each argument as a line to xmessage.args beside itself, then exits
		// with 2, which the form reads as Cancel.
		File.WriteAllText(xmessage, "#!/bin/sh\nprintf '%s\\n' \"$@\" >> \"$0.args\"\nexit 2\n");
		Process.Start("chmod", "+x " + xmessage).WaitForExit();
		// Putting dir first on PATH makes this script the xmessage that is found; the finally
		// block restores PATH.
		Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
		try
		{
			form.Show();
			Click("mnuHelp_Click", "mnuHelpAbout");
			Assert.Contains("About\n-buttons\nOK:1\nITL950 Master Key Capture-Viewer, version 1.0.0", File.ReadAllText(xmessage + ".args"));

			Screen.Text = "KEY AA";
			Screen.Modified = true;
			Click("mnuFile_Click", "mnuExit");
			Assert.Contains("Yes:6,No:7,Cancel:2\nSave the modified Capture to File?", File.ReadAllText(xmessage + ".args"));
			Application.DoEvents();
			// Cancel on the save question must leave the form shown even after pending messages
			// run.
			Assert.True(form.Visible);
		}
		finally
		{
			Environment.SetEnvironmentVariable("PATH", path);
		}
	}

	[Fact]
	public unsafe void CaptureBringsTheReportOntoTheScreenAndClosingReleasesThePort()
	{
		string report = Path.Combine(dir, "report.txt");
		File.WriteAllText(report, "MASTER KEY REPORT\r\nKEY AA  2-4-1\r\n");
		using (var machine = Machine(report))
		{
			PickPort("COM3");
			// While online, the status names port and baud, Disable becomes usable and the baud
			// items are locked.
			Click("mnuCapture_Click", "mnuCapEnable");
			Assert.Equal("ITL Machine is ONLINE on COM3 at 9600 baud.", Status);
			Assert.True(Get<MenuItem>(form, "mnuCapEnable").Checked);
			Assert.True(Get<MenuItem>(form, "mnuCapDisable").Enabled);
			Assert.False(Get<MenuItem>(form, "mnuBaud96").Enabled);

			// The newline on stdin is what prompts the itl950 child to send its report here.
			machine.StandardInput.WriteLine();
			machine.StandardInput.Flush();
			Pump(() => Screen.Text.Contains("KEY AA  2-4-1"));
			Assert.Contains("MASTER KEY REPORT", Screen.Text);
			Assert.Contains("KEY AA  2-4-1", Screen.Text);
			Assert.True(Screen.Modified);

			form.Dispose();
			sbyte* buf = stackalloc sbyte[16];
			// After disposal, reading port index 2 (COM3) returns a negative value, which shows
			// the form closed the port.
			Assert.True(Module.SioGets(2, buf, 16) < 0);
			machine.StandardInput.Close();
		}
	}

	[Fact]
	public unsafe void GoingOfflineReleasesThePortAndRestoresTheMenus()
	{
		using (var machine = Machine("/dev/null"))
		{
			// The status before any connection is the offline text that going offline must bring
			// back.
			string offline = Status;
			PickPort("COM3");
			Click("mnuCapture_Click", "mnuCapEnable");
			Click("mnuGoOffline_Click", "mnuGoOffline");
			Assert.Equal(offline, Status);
			Assert.False(Get<System.Windows.Forms.Timer>(form, "timer").Enabled);
			Assert.True(Get<MenuItem>(form, "mnuCapEnable").Enabled);
			Assert.True(Get<MenuItem>(form, "mnuCapDisable").Checked);
			Assert.False(Get<MenuItem>(form, "mnuCapDisable").Enabled);
			Assert.True(Get<MenuItem>(form, "mnuBaud96").Enabled);
			Assert.True(Get<MenuItem>(form, "mnuPort").MenuItems[0].Enabled);
			sbyte* buf = stackalloc sbyte[16];
			// A negative read shows the port was closed, not merely idle.
			Assert.True(Module.SioGets(2, buf, 16) < 0);
			machine.StandardInput.Close();
		}
	}

	[Fact]
	public void EnableOnAPortThatWontOpenStaysOffline()
	{
		// With no port picked, the default COM1 is tried, and with no ttyS0 in dir it fails to
		// open.
		Click("mnuCapture_Click", "mnuCapEnable");
		Assert.Equal("COM1 can't be opened. ITL Machine is OFFLINE.", Status);
		Assert.False(Get<System.Windows.Forms.Timer>(form, "timer").Enabled);
		Assert.False(Get<MenuItem>(form, "mnuCapEnable").Checked);
		Assert.True(Get<MenuItem>(form, "mnuBaud96").Enabled);
	}

	[Fact]
	public void PortListHoldsOnlyThePortsThatOpen()
	{
		// COM4's device is a plain file, which opens but is no serial port.
		File.WriteAllText(Path.Combine(dir, "ttyS3"), "");
		using (var silent = SilentPort(2))
		using (var machine = Machine("/dev/null"))
		{
			Click("mnuPort_Select", "mnuPort");
			// COM1 has no device and COM4's plain file is rejected, leaving the pty and the
			// machine.
			Assert.Equal(new[] { "COM2", "COM3" }, Get<MenuItem>(form, "mnuPort").MenuItems.Cast<MenuItem>().Select(m => m.Text));
			silent.Kill();
			machine.StandardInput.Close();
		}
	}

	[Fact]
	public void AutoDetectFindsTheMachineAndOtherwiseKeepsTheChoice()
	{
		using (var silent = SilentPort(2))
		{
			// A pty that never answers is not taken for the machine, so the selection stays at
			// COM1.
			Click("mnuAutoDetect_Click", "mnuAutoDetect");
			Assert.Equal("COM1", Get<MenuItem>(form, "mnuPortSelected").Text);
			Assert.StartsWith("No ITL Machine found", Status);

			using (var machine = Machine("/dev/null"))
			{
				// With the machine on COM3, detection selects that item and checks it.
				Click("mnuAutoDetect_Click", "mnuAutoDetect");
				Assert.Equal("COM3", Get<MenuItem>(form, "mnuPortSelected").Text);
				Assert.True(Get<MenuItem>(form, "mnuPortSelected").Checked);
				Assert.Equal("ITL Machine found on COM3. Select Enable in Capture menu to connect to Machine.", Status);
				machine.StandardInput.Close();
			}
			silent.Kill();
		}
	}
}
