using System;
using System.Text;
using System.Runtime.InteropServices;

namespace AntiDebugging
{
    internal sealed class DebuggerDetector
    {

        #region kernel32.dll

        internal const uint ProcessQueryInformationAccess = 0x0400; // PROCESS_QUERY_INFORMATION
        internal const uint ReadWriteAccessMask = 0x0040;
        internal const int InheritHandleFalse = 0;       // false


        [DllImport("kernel32.dll", EntryPoint = "SetLastError", ExactSpelling = true)]
        internal static extern void SetLastError(uint errorCode);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", ExactSpelling = true)]
        internal static extern int CloseHandle(nint handle);

        [DllImport("kernel32.dll", EntryPoint = "OpenProcess", ExactSpelling = true)]
        internal static extern nint OpenProcess(uint desiredAccess, int inheritHandle, uint processId);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessId", ExactSpelling = true)]
        internal static extern uint GetCurrentProcessId();

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern nint LoadLibrary(string fileName);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern QueryDebugPortDelegate GetProcAddressDebugPort(nint module, string procName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern QueryProcessInformationDelegate GetProcAddressProcessInfo(nint module, string procName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern CheckRemoteDebuggerPresentDelegate GetProcAddressRemoteDebugger(nint module, string procName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern IsDebuggerPresentDelegate GetProcAddressIsDebuggerPresent(nint module, string procName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern OutputDebugStringDelegate GetProcAddressOutputDebugString(nint module, string procName);
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        internal static extern EnumWindowsDelegate GetProcAddressEnumWindows(nint module, string procName);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Auto)]
        internal static extern int GetClassName(nint hWnd, StringBuilder className, int maxCount);

        [StructLayout(LayoutKind.Sequential)]
        internal sealed class ProcessBasicInformation
        {
            internal nint Reserved1;
            internal nint PebBaseAddress;
            internal nint Reserved2;
            internal nint Reserved3;
            internal nint UniqueProcessId;
            internal nint InheritedFromUniqueProcessId;
	    }

	    
	    
        internal delegate int QueryProcessInformationDelegate(nint ProcessHandle, int ProcessInformationClass, ProcessBasicInformation ProcessInformation, uint ProcessInformationLength, out uint ReturnLength);
        internal delegate int QueryDebugPortDelegate(nint ProcessHandle, int ProcessInformationClass, out uint debugPort, uint ProcessInformationLength, out uint ReturnLength);
        internal delegate int CheckRemoteDebuggerPresentDelegate(nint hProcess, ref int pbDebuggerPresent);
        internal delegate void OutputDebugStringDelegate([MarshalAs(UnmanagedType.LPStr)] string lpOutputString);
        internal delegate int IsDebuggerPresentDelegate();

        internal delegate int EnumWindowsDelegate(EnumWindowsProc lpEnumFunc, nint lParam);
        #endregion kernel32.dll

        static bool debuggerWindowFound = false;

        internal delegate int EnumWindowsProc(nint wnd, nint lParam);

        static int FindDebuggerWindow(IntPtr wnd, IntPtr lParam)
        {
            string[] debuggerClassNames = { 
                @"GeekProc" };
            string className = DebuggerDetector.GetWindowClassName(wnd);
            foreach (string debuggerClassName in debuggerClassNames)
            {
                if (string.Compare(className, debuggerClassName, true) == 0)
                {
                    DebuggerDetector.debuggerWindowFound = true;
                    return 0;
                }
            }
            return 1;

        }

        internal static String GetWindowClassName(IntPtr hWnd)
        {
            int capacity = 260;
            StringBuilder className = new StringBuilder(capacity);
            GetClassName(hWnd, className,
                                                     className.Capacity);
            return className.ToString();
        }

        internal static void ThrowIfDebugged()
        {
            if (DetectDebugger())
            {
                String reason = @"cb048b0c29b56ebf19a2f03a21e56916c";
                throw new Exception(string.Format(@"c30b10f34091db840c48cc579de5e5c5b", reason));
            }
        }

        internal static bool DetectDebugger()
        {
            try
            {
                if (System.Diagnostics.Debugger.IsAttached) return true;

                IntPtr kernelModule = LoadLibrary(@"c50f0d869e64cb02eeabeefff7b81c859");

                IsDebuggerPresentDelegate isDebuggerPresent = GetProcAddressIsDebuggerPresent(kernelModule, @"c457a1510a8e6d8c13de298103decdd41");
                if (isDebuggerPresent != null)
                {
                    int present = isDebuggerPresent();
                    if (present != 0)
                        return true;
                }
                // Check if it's being debugged

                uint processId = GetCurrentProcessId();
                IntPtr processHandle =
                    OpenProcess(ProcessQueryInformationAccess, InheritHandleFalse, processId);
                if (processHandle != IntPtr.Zero)
                {
                    try
                    {
                        CheckRemoteDebuggerPresentDelegate checkRemoteDebugger = GetProcAddressRemoteDebugger(kernelModule, @"c7e56692e75b95f22aee9ef13f5f141d6");
                        if (checkRemoteDebugger != null)
                        {
                            int debuggerPresent = 0;
                            if (checkRemoteDebugger(processHandle, ref debuggerPresent) != 0 && debuggerPresent != 0)
                                return true;
                        }
                    }
                    finally
                    {
                        CloseHandle(processHandle);
                    }
                }

                bool invalidHandleTrapped = false;
                try
                {
                    CloseHandle(new IntPtr(0x12345678));
                }
                catch
                {
                    invalidHandleTrapped = true;
                }
                if (invalidHandleTrapped)
                    return true;

                IntPtr userModule = LoadLibrary(@"c81b875ad8e87d32c67605971dc3f3727");
                EnumWindowsDelegate enumWindows = GetProcAddressEnumWindows(userModule, @"cdee2f80dd23061c35af43c8e6f9d7b9e");
                if (enumWindows != null)
                {

                    debuggerWindowFound = false;
                    enumWindows(FindDebuggerWindow, IntPtr.Zero);
                    if (debuggerWindowFound)
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }
        
    }
}
