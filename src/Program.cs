/*
 * Resolves an offset inside a DLL to a symbol name and source line by loading that DLL's symbols
 * into a DbgHelp session for the current process. Main takes a hexadecimal offset, a DLL path and
 * a symbol search path from the command line, or uses built-in defaults. It then sets options,
 * initializes the session, loads the module at a fixed base and queries both symbol and line info
 * at base plus offset. Exit code 1 means setup failed, 2 means no symbol was found and 0 means
 * success.
 */
using System;
using System.Runtime.InteropServices;

class Program {
  private const int MAX_SYM_NAME = 1024;
  private const uint SYMOPT_UNDNAME = 0x00000002;
  private const uint SYMOPT_DEFERRED_LOADS = 0x00000004;
  private const uint SYMOPT_LOAD_LINES = 0x00000010;

  // DbgHelp stubs
  [DllImport("dbghelp.dll", SetLastError=true)]
  private static extern uint SymSetOptions(uint SymOptions);

  [DllImport("dbghelp.dll", SetLastError=true, CharSet=CharSet.Unicode)]
  private static extern bool SymInitializeW(IntPtr hProcess, string UserSearchPath, bool fInvadeProcess);

  [DllImport("dbghelp.dll", SetLastError=true, CharSet=CharSet.Unicode)]
  private static extern ulong SymLoadModuleExW(IntPtr hProcess, IntPtr hFile, string ImageName, string ModuleName, ulong BaseOfDll, uint DllSize, IntPtr Data, uint Flags);

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
  private struct SYMBOL_INFO {
    public uint SizeOfStruct;
    public uint TypeIndex;
    public ulong Reserved1;
    public ulong Reserved2;
    public uint Index;
    public uint Size;
    public ulong ModBase;
    public uint Flags;
    public ulong Value;
    public ulong Address;
    public uint Register;
    public uint Scope;
    public uint Tag;
    public uint NameLen;
    public uint MaxNameLen;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=MAX_SYM_NAME)]
    public string Name;
  }

  [DllImport("dbghelp.dll", SetLastError=true)]
  private static extern bool SymFromAddr(IntPtr hProcess, ulong Address, out ulong Displacement, ref SYMBOL_INFO Symbol);

  [StructLayout(LayoutKind.Sequential)]
  private struct IMAGEHLP_LINE64 {
    public uint SizeOfStruct;
    public IntPtr Key;
    public uint LineNumber;
    public IntPtr FileName;
    public ulong Address;
  }

  [DllImport("dbghelp.dll", SetLastError=true)]
  private static extern bool SymGetLineFromAddr64(IntPtr hProcess, ulong dwAddr, out uint pdwDisplacement, ref IMAGEHLP_LINE64 Line);

  [DllImport("kernel32.dll")]
  private static extern IntPtr GetCurrentProcess();

  static int Main(string[] args) {
    ulong rva = args.Length > 0 ? Convert.ToUInt64(args[0], 16) : 0x3aaa9ul;
    string dllPath = args.Length > 1 ? args[1] : @"C:\ddd.dll";
    string symPath = args.Length > 2 ? args[2] : @"C:\Users\Administrator\Desktop\netbios\netbios\x64\Release";

    IntPtr proc = GetCurrentProcess();
    // Deferred loads delay reading symbol files until the first query, and line loading is needed
    // for SymGetLineFromAddr64 below.
    SymSetOptions(SYMOPT_UNDNAME | SYMOPT_DEFERRED_LOADS | SYMOPT_LOAD_LINES);

    // fInvadeProcess is false, so the only module in the session is the one loaded next.
    if (!SymInitializeW(proc, symPath, false)) {
      Console.WriteLine("SymInitialize failed " + Marshal.GetLastWin32Error());
      return 1;
    }

    // choose arbitrary base and keep displacement small
    ulong baseAddr = 0x180000000ul;
    ulong modbase = SymLoadModuleExW(proc, IntPtr.Zero, dllPath, null, baseAddr, 0, IntPtr.Zero, 0);
    // Taken at once: Console.WriteLine's own calls replace the last error.
    int loadErr = Marshal.GetLastWin32Error();
    Console.WriteLine("modbase 0x" + modbase.ToString("X"));
    if (modbase == 0) {
      Console.WriteLine("SymLoadModuleExW failed " + loadErr);
      return 1;
    }

    // Uses baseAddr rather than modbase, so offset 0x1000 gives 0x180001000 only when the load
    // honoured the requested base.
    ulong addr = baseAddr + rva;
    SYMBOL_INFO si = new SYMBOL_INFO();
    // The header size excludes the inline name buffer, and MaxNameLen carries the name capacity
    // separately.
    si.SizeOfStruct = (uint)Marshal.SizeOf(typeof(SYMBOL_INFO)) - MAX_SYM_NAME; // per docs
    si.MaxNameLen = MAX_SYM_NAME;
    bool ok = SymFromAddr(proc, addr, out ulong disp, ref si);
    Console.WriteLine("SymFromAddr " + ok + " err " + Marshal.GetLastWin32Error());
    if (ok) {
      Console.WriteLine("name " + si.Name);
      Console.WriteLine("symaddr 0x" + si.Address.ToString("X"));
      Console.WriteLine("size " + si.Size);
      Console.WriteLine("disp 0x" + disp.ToString("X"));
    }

    IMAGEHLP_LINE64 line = new IMAGEHLP_LINE64();
    // The full marshaled size is used, which tracks pointer width, so it matches the layout of the
    // running process.
    line.SizeOfStruct = (uint)Marshal.SizeOf(typeof(IMAGEHLP_LINE64));
    bool okLine = SymGetLineFromAddr64(proc, addr, out uint lineDisp, ref line);
    Console.WriteLine("SymGetLineFromAddr64 " + okLine + " err " + Marshal.GetLastWin32Error());
    if (okLine) {
      string fileName = line.FileName != IntPtr.Zero ? Marshal.PtrToStringAnsi(line.FileName) : "";
      Console.WriteLine("file " + fileName);
      Console.WriteLine("lineno " + line.LineNumber);
      Console.WriteLine("line_disp " + lineDisp);
    }
    // The exit code ignores okLine, so a symbol without line info still returns 0.
    return ok ? 0 : 2;
  }
}
