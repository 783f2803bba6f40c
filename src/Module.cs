/*
 * Lets only one copy of the viewer run at a time, then hands control to the Windows Forms main
 * window. Main creates a named Win32 mutex and records the error code left straight after, in a
 * stack-held CLimitSingleInstance that the three helpers share by pointer. If that code shows the
 * name already existed, a message box replaces the form. The calls must go in order: construct,
 * check, run or warn, then destroy, which closes the handle in both branches.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows.Forms;

internal class Module
{
	[DllImport("kernel32.dll", CallingConvention=CallingConvention.Winapi)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern uint GetLastError();

	/// <summary>
	/// Names are passed as NUL-terminated ANSI bytes. Main passes null attributes and no initial
	/// ownership, because only whether the name already exists matters, not holding the lock.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint="CreateMutexA", CallingConvention=CallingConvention.Winapi)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* CreateMutexA(_SECURITY_ATTRIBUTES* lpMutexAttributes, int bInitialOwner, sbyte* lpName);

	[DllImport("kernel32.dll", CallingConvention=CallingConvention.Winapi)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public unsafe static extern int CloseHandle(void* hObject);

	[DllImport("dconio.dll", CallingConvention=CallingConvention.Winapi)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern int SioPutc(int port, sbyte ch);

	[DllImport("dconio.dll", CallingConvention=CallingConvention.Winapi)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern int SioDone(int port);

	[DllImport("dconio.dll", CallingConvention=CallingConvention.Winapi)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int SioGets(int port, sbyte* buffer, uint size);

	[DllImport("user32.dll", CallingConvention=CallingConvention.Winapi)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, uint dwExtraInfo);

	[DllImport("dconio.dll", CallingConvention=CallingConvention.Winapi)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int SioRxClear(int port);

	[DllImport("dconio.dll", CallingConvention=CallingConvention.Winapi)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int SioBaud(int port, uint baud);

	[DllImport("dconio.dll", CallingConvention=CallingConvention.Winapi)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern int SioReset(int port, int rxQueue, int txQueue);

	[DllImport("dconio.dll", CallingConvention=CallingConvention.Winapi)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern int SioKeyCode(uint p0);

	[DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public unsafe static extern sbyte* strstr(sbyte* str, sbyte* strSearch);

	[DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint strlen(sbyte* str);

	[DllImport("msvcrt.dll", CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public unsafe static extern sbyte* strcat(sbyte* strDestination, sbyte* strSource);

	[DllImport("dconio.dll", CallingConvention=CallingConvention.Winapi)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern int SioTxClear(int port);

	[DllImport("user32.dll", CallingConvention=CallingConvention.Winapi)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int MessageBoxA(HWND__* hWnd, sbyte* lpText, sbyte* lpCaption, uint uType);

	[DllImport("MSVCR100_CLR0400.dll", EntryPoint="ae", CallingConvention=CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void RuntimeRoutine();

	[DllImport("kernel32.dll", ExactSpelling=true, PreserveSig=true, SetLastError=true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern uint _WinMainCRTStartup();

	public unsafe static CLimitSingleInstance* ConstructLimitSingleInstance(CLimitSingleInstance* e, sbyte* strMutexName)
	{
		e->Mutex = (int)CreateMutexA(null, 0, strMutexName);
		// GetLastError must be read right after CreateMutexA, before any other native call can
		// overwrite the thread's last-error value. When the name already exists, CreateMutexA
		// still returns a handle to that mutex, so Mutex is nonzero in both cases.
		e->LastError = (int)GetLastError();
		return e;
	}

	public unsafe static void DestroyLimitSingleInstance(CLimitSingleInstance* e)
	{
		// A zero handle means creation failed or the handle was already closed. Resetting the
		// field to zero makes a second call do nothing.
		if (e->Mutex != 0)
		{
			CloseHandle((void*)(uint)e->Mutex);
			e->Mutex = 0;
		}
	}

	public unsafe static int IsAnotherInstanceRunning(CLimitSingleInstance* e)
	{
		// 183 is ERROR_ALREADY_EXISTS. For example, on a second launch CreateMutexA opens the
		// first copy's mutex, LastError becomes 183, and this returns 1. The result is a C-style
		// int rather than a bool.
		return (183 == e->LastError) ? 1 : 0;
	}

	/// <summary>
	/// Runs the capture-viewer unless another instance holds the single-instance mutex, in which
	/// case the user is told so and the program ends without a window.
	/// </summary>
	[STAThread]
	public unsafe static void Main()
	{
		// Left uninitialized because ConstructLimitSingleInstance assigns both fields before
		// anything reads them.
		CLimitSingleInstance instance;
		// The explicit "\0" is needed because Encoding.GetBytes adds no terminator, and
		// CreateMutexA and MessageBoxA read until a NUL. The fixed block pins both arrays for as
		// long as the raw pointers are in use. The mutex name doubles as the message box caption.
		fixed (byte* name = Encoding.ASCII.GetBytes("ITL950 Master Key Capture-Viewer\0"),
			text = Encoding.ASCII.GetBytes("The Master Key Capture-Viewer is already running.\0"))
		{
			ConstructLimitSingleInstance(&instance, (sbyte*)name);
			// A uType of 0 shows a box with only an OK button. The call blocks until the user
			// dismisses it, after which Main falls through to cleanup.
			if (IsAnotherInstanceRunning(&instance) != 0)
				MessageBoxA(null, (sbyte*)text, (sbyte*)name, 0);
			else
				Application.Run(new MkeyReport.MainForm());
			// In the running branch this is reached only after Application.Run returns, that is,
			// once the main form closes. The mutex therefore stays open, and keeps later launches
			// out, for the whole life of the window.
			DestroyLimitSingleInstance(&instance);
		}
	}
}

/// <summary>
/// The single-instance state that Module's helpers fill: the error left by CreateMutexA at
/// offset 0 and the mutex handle at offset 4.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CLimitSingleInstance
{
	public int LastError;
	/// <summary>
	/// Stored as int and cast back to a pointer for CloseHandle. Zero marks "no handle" for
	/// DestroyLimitSingleInstance.
	/// </summary>
	public int Mutex;
}

/// <summary>Windows' SECURITY_ATTRIBUTES, passed only as a null pointer.</summary>
internal struct _SECURITY_ATTRIBUTES
{
}

/// <summary>Windows' window handle type, passed only as a null pointer.</summary>
internal struct HWND__
{
}
