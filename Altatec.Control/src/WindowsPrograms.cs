/*
 * Finds, starts and focuses Windows programs in the caller's session, naming each instance by
 * process id plus UTC start ticks. Find matches processes by full image path and treats the ALTATEC
 * login as two process names that must run without arguments. Start keeps each Process in a
 * lock-guarded map and marks ALTATEC.exe launches, which ActivateAsync sends through a wait for the
 * menu or login window. ActivateWindowAsync finds a top-level window, maximises the selection
 * menu, brings the window forward and flashes it when focus is refused.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Altatec.Control;

public sealed class WindowsPrograms : IProgramPlatform
{
    /// <summary>
    /// Find skips processes in any other session.
    /// </summary>
    private readonly int sessionId = Process.GetCurrentProcess().SessionId;
    /// <summary>
    /// Process objects from Start; IsAlive disposes and removes an entry once its process has
    /// exited.
    /// </summary>
    private readonly Dictionary<ProgramInstance, Process> tracked = [];
    private readonly object gate = new();
    /// <summary>
    /// ALTATEC.exe launches, which are also keys of tracked; ActivateAsync routes them to the login
    /// wait.
    /// </summary>
    private readonly HashSet<ProgramInstance> loginStarts = [];

    /// <summary>
    /// Returns the matches plus a flag for a same-named process that could not be inspected, so
    /// callers can refuse rather than start a duplicate.
    /// </summary>
    public InstanceSearch Find(string executable)
    {
        var found = new List<ProgramInstance>();
        var unverifiable = false;
        var loginChildren = new HashSet<ProgramInstance>();
        var windowlessStarters = new HashSet<ProgramInstance>();
        var isAltatec = Path.GetFileName(executable).Equals("ALTATEC.exe", StringComparison.OrdinalIgnoreCase);
        // ALTATEC.exe searches both the starter name and the ALTATEC_ login name; other programs search
        // only their own name.
        var candidates = isAltatec ? new[] { "ALTATEC", "ALTATEC_" } : [Path.GetFileNameWithoutExtension(executable)];
        foreach (var process in candidates.SelectMany(Process.GetProcessesByName))
        {
            using (process)
            {
                try
                {
                    if (process.SessionId != sessionId || process.HasExited) continue;
                    var running = GetExecutable(process.Id);
                    // ALTATEC_ must sit beside the configured ALTATEC.exe.
                    var expected = isAltatec && process.ProcessName.Equals("ALTATEC_", StringComparison.OrdinalIgnoreCase)
                        ? Path.Combine(Path.GetDirectoryName(executable)!, "ALTATEC_.exe")
                        : executable;
                    var sameExecutable = string.Equals(Path.GetFullPath(running), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase);
                    // ALTATEC candidates must also have a one-element command line, which excludes
                    // instances started with arguments.
                    if (sameExecutable && (!isAltatec || HasNoArguments(process.Id, running)))
                    {
                        var instance = new ProgramInstance(process.Id, process.StartTime.ToUniversalTime().Ticks);
                        found.Add(instance);
                        // Sorted into login children and windowless starters for the reduction
                        // below.
                        if (isAltatec && process.ProcessName.Equals("ALTATEC_", StringComparison.OrdinalIgnoreCase)) loginChildren.Add(instance);
                        else if (isAltatec && process.MainWindowHandle == IntPtr.Zero) windowlessStarters.Add(instance);
                    }
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { if (!HasExited(process)) unverifiable = true; }
            }
        }
        // With exactly one ALTATEC_ and otherwise only windowless starters, the starters are dropped.
        // Example: a windowless ALTATEC.exe plus one ALTATEC_ yields one match, the ALTATEC_; an ALTATEC.exe
        // with a window keeps both, so there are two matches.
        if (isAltatec && loginChildren.Count == 1 && found.All(m => loginChildren.Contains(m) || windowlessStarters.Contains(m))) found.RemoveAll(windowlessStarters.Contains);
        return new InstanceSearch(found, unverifiable);
    }

    /// <summary>
    /// A process that is gone counts as exited; one that denies reading its state counts as running.
    /// </summary>
    private static bool HasExited(Process process)
    {
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
        catch (Win32Exception) { return false; }
    }

    /// <summary>
    /// Refuses a missing executable or folder and the selection menu before launching without the
    /// shell, then records the Process.
    /// </summary>
    public ProgramInstance Start(ProgramAction action)
    {
        if (!File.Exists(action.Executable)) throw new FileNotFoundException("Die konfigurierte EXE wurde nicht gefunden.", action.Executable);
        // A blank working directory falls back to the executable's folder.
        var workingDirectory = string.IsNullOrWhiteSpace(action.WorkingDirectory)
            ? Path.GetDirectoryName(action.Executable)!
            : action.WorkingDirectory;
        if (!Directory.Exists(workingDirectory)) throw new DirectoryNotFoundException("Das Arbeitsverzeichnis wurde nicht gefunden.");
        // Rejected even when the file exists, so the menu only appears through the login.
        if (string.Equals(Path.GetFileName(action.Executable), "altatecAuswahlmenue.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Das Auswahlmenü darf nur durch die reguläre altatec-Anmeldung gestartet werden.");
        }

        var startInfo = new ProcessStartInfo(action.Executable, action.Arguments)
        {
            WorkingDirectory = workingDirectory, UseShellExecute = false
        };
        var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows hat keinen Prozess zurückgegeben.");
        // Makes the Process hold an open handle before StartTime is read.
        _ = process.Handle;
        var instance = new ProgramInstance(process.Id, process.StartTime.ToUniversalTime().Ticks);
        lock (gate)
        {
            tracked[instance] = process;
            if (Path.GetFileName(action.Executable).Equals("ALTATEC.exe", StringComparison.OrdinalIgnoreCase))
                loginStarts.Add(instance);
        }
        return instance;
    }

    /// <summary>
    /// Splits the process command line with CommandLineToArgvW and returns true only when its sole
    /// element is the image path or the bare file name; any failure throws Win32Exception, which
    /// Find turns into an unverifiable result.
    /// </summary>
    private static bool HasNoArguments(int pid, string path)
    {
        var process = Native.OpenProcess(0x1000, false, pid);
        if (process == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        var buffer = Marshal.AllocHGlobal(128 * 1024);
        try
        {
            if (Native.NtQueryInformationProcess(process, 60, buffer, 128 * 1024, out _) != 0)
                throw new Win32Exception("Der altatec-Anmeldeprozess kann nicht eindeutig geprüft werden.");
            var command = Marshal.PtrToStructure<Native.UnicodeString>(buffer);
            // Length counts bytes, so it is halved to get the number of UTF-16 characters.
            var rawCommand = Marshal.PtrToStringUni(command.Buffer, command.Length / sizeof(char)) ?? "";
            var parsed = Native.CommandLineToArgvW(rawCommand, out var count);
            if (parsed == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var firstArgument = Marshal.PtrToStringUni(Marshal.ReadIntPtr(parsed)) ?? "";
                // Example: just the full path, or ALTATEC.exe alone, passes; ALTATEC.exe followed by any
                // argument gives count 2 and fails.
                return count == 1 && (
                    firstArgument.Equals(path, StringComparison.OrdinalIgnoreCase) ||
                    firstArgument.Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
            }
            finally { Native.LocalFree(parsed); }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            Native.CloseHandle(process);
        }
    }

    /// <summary>
    /// Only instances from Start are known, so ones found by Find report false; an exited instance
    /// is forgotten and disposed.
    /// </summary>
    public bool IsAlive(ProgramInstance instance)
    {
        lock (gate)
        {
            if (!tracked.TryGetValue(instance, out var process)) return false;
            if (!process.HasExited) return true;
            tracked.Remove(instance);
            loginStarts.Remove(instance);
            process.Dispose();
            return false;
        }
    }

    /// <summary>
    /// Polls every 100 ms for up to 12 seconds, checking the menu before the starter, and activates
    /// the first single match with a main window; any ambiguity ends the wait as unverifiable.
    /// </summary>
    private async Task<CommandResult> ActivateLoginAsync(ProgramInstance starter, CancellationToken token)
    {
        string starterPath;
        // The menu is looked for in the folder of the launched ALTATEC.exe.
        lock (gate) starterPath = tracked[starter].StartInfo.FileName;
        var menu = Path.Combine(Path.GetDirectoryName(starterPath)!, "altatecAuswahlmenue.exe");
        var deadline = DateTime.UtcNow.AddSeconds(12);
        do
        {
            token.ThrowIfCancellationRequested();
            foreach (var candidate in new[] { menu, starterPath })
            {
                // For the starter path this also covers ALTATEC_ and drops windowless starters.
                var search = Find(candidate);
                if (search.HasUnverifiableCandidate || search.Matches.Count > 1)
                {
                    return new(false, "unverifiable", "Die altatec-Anmeldung kann nicht eindeutig geprüft werden. Es wird kein zusätzlicher Start ausgeführt.");
                }
                if (search.Matches.Count == 1)
                {
                    var instance = search.Matches[0];
                    Process process;
                    // The windowless starter ends once the login appears, so the wait goes on.
                    try { process = Process.GetProcessById(instance.Id); }
                    catch (ArgumentException) { continue; }
                    using var processIdentity = process;
                    process.Refresh();
                    if (process.MainWindowHandle != IntPtr.Zero) return await ActivateWindowAsync(instance, token);
                }
            }
            await Task.Delay(100, token);
        } while (DateTime.UtcNow < deadline);
        return new(false, "login-pending", "Die altatec-Anmeldung wurde angefordert, hat aber noch kein erreichbares Fenster. Bitte den normalen altatec-Start prüfen.");
    }

    /// <summary>
    /// Only ALTATEC.exe launches from Start go through the login wait; everything else is activated
    /// directly by its window.
    /// </summary>
    public async Task<CommandResult> ActivateAsync(ProgramInstance instance, CancellationToken cancellationToken)
    {
        bool isLoginStart;
        lock (gate) isLoginStart = loginStarts.Contains(instance);
        if (isLoginStart) return await ActivateLoginAsync(instance, cancellationToken);
        return await ActivateWindowAsync(instance, cancellationToken);
    }

    /// <summary>
    /// Waits up to 12 seconds for a visible, unowned top-level window, then focuses it or its
    /// visible last active popup and checks the foreground owner 120 ms later.
    /// </summary>
    private async Task<CommandResult> ActivateWindowAsync(ProgramInstance instance, CancellationToken cancellationToken)
    {
        Process process;
        try { process = Process.GetProcessById(instance.Id); }
        catch (ArgumentException) { return new(false, "exited", "Das Programm wurde bereits wieder beendet."); }
        using var processIdentity = process;
        // Ties the Process object to this process before its start time is compared; a process with
        // higher rights than the caller refuses this handle.
        try { _ = process.Handle; }
        catch (Win32Exception) { return new(false, "unverifiable", "Das laufende Programm kann nicht geprüft werden. Es wird keine zweite Instanz gestartet. Bitte die Berechtigungen prüfen."); }
        // StartedAt 0 skips the check; a different start time means the id now names another
        // process.
        if (instance.StartedAt != 0 && process.StartTime.ToUniversalTime().Ticks != instance.StartedAt)
        {
            return new(false, "exited", "Die ursprüngliche Programminstanz wurde beendet.");
        }

        var started = DateTime.UtcNow;
        var deadline = started.AddSeconds(12);
        var window = IntPtr.Zero;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (process.HasExited) return new(false, "exited", "Das Programm wurde bereits wieder beendet.");
            // Takes the first visible, unowned window of the process; returning false stops the
            // enumeration.
            Native.EnumWindows((handle, _) =>
            {
                Native.GetWindowThreadProcessId(handle, out var pid);
                if (pid == instance.Id && Native.IsWindowVisible(handle) && Native.GetWindow(handle, 4 /* GW_OWNER */) == 0)
                {
                    window = handle;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            if (window != IntPtr.Zero) break;
            await Task.Delay(100, cancellationToken);
        } while (DateTime.UtcNow < deadline);

        if (window == IntPtr.Zero) return new(false, "no-window", "Das Programm hat noch kein sichtbares Fenster. Es wird keine zweite Instanz gestartet.");

        var menuWindow = window;
        var executablePath = GetExecutable(instance.Id);
        var selectionMenu = Path.GetFileName(executablePath)
            .Equals("altatecAuswahlmenue.exe", StringComparison.OrdinalIgnoreCase);
        if (selectionMenu)
        {
            Native.ShowWindowAsync(menuWindow, 3); // SW_MAXIMIZE
            var restoreDeadline = DateTime.UtcNow.AddSeconds(2);
            // ShowWindowAsync returns before the change takes effect, so this polls every 25 ms
            // for up to 2 seconds.
            while ((Native.IsIconic(menuWindow) || !Native.IsZoomed(menuWindow)) && DateTime.UtcNow < restoreDeadline)
                await Task.Delay(25, cancellationToken);
            if (Native.IsIconic(menuWindow) || !Native.IsZoomed(menuWindow))
            {
                return new(false, "window-state", "Das Auswahlmenü reagiert noch nicht auf das Maximieren. Es wird kein weiteres Fenster gestartet.");
            }
        }
        // GetLastActivePopup returns the window itself when no popup is active; otherwise a
        // visible popup becomes the target.
        var popup = Native.GetLastActivePopup(menuWindow);
        if (popup != IntPtr.Zero && Native.IsWindowVisible(popup)) window = popup;
        // The menu window was just confirmed maximised, so only other windows or a popup get
        // restored.
        if (!selectionMenu || window != menuWindow)
        {
            if (Native.IsIconic(window)) Native.ShowWindowAsync(window, 9); // SW_RESTORE
        }
        Native.SetForegroundWindow(window);
        // Gives Windows time to apply the focus change before it is checked.
        await Task.Delay(120, cancellationToken);
        Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var foreground);
        if (foreground == instance.Id) return new(true, "activated", "Laufendes Programm aktiviert.");

        // Focus was refused, so the target's taskbar button flashes three times.
        var info = new Native.FlashInfo
        {
            Size = (uint)Marshal.SizeOf<Native.FlashInfo>(), Window = window, Flags = 0x00000003, Count = 3
        };
        Native.FlashWindowEx(ref info);
        return new(false, "attention", "Das Programm läuft. Windows hat den Vordergrundwechsel verhindert; das Fenster wurde in der Taskleiste markiert.");
    }

    /// <summary>
    /// Uses a buffer of 32768 characters; size goes in as the capacity and comes back as the length
    /// written.
    /// </summary>
    private static string GetExecutable(int processId)
    {
        var process = Native.OpenProcess(0x1000, false, processId);
        if (process == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var builder = new System.Text.StringBuilder(32768);
            var size = builder.Capacity;
            if (!Native.QueryFullProcessImageName(process, 0, builder, ref size))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return builder.ToString();
        }
        finally { Native.CloseHandle(process); }
    }

    private static class Native
    {
        /// <summary>
        /// Returns a status code, 0 on success, without setting the last error.
        /// </summary>
        [DllImport("ntdll.dll")] internal static extern int NtQueryInformationProcess(
            nint process, int info, nint buffer, int length, out int returned);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern nint CommandLineToArgvW(string command, out int count);
        [DllImport("kernel32.dll")] internal static extern nint LocalFree(nint memory);
        internal delegate bool EnumCallback(nint window, nint parameter);
        [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumCallback callback, nint parameter);
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(nint window, out int processId);
        [DllImport("user32.dll")] internal static extern bool IsWindowVisible(nint window);
        [DllImport("user32.dll")] internal static extern nint GetWindow(nint window, uint command);
        [DllImport("user32.dll")] internal static extern nint GetLastActivePopup(nint window);
        [DllImport("user32.dll")] internal static extern bool IsZoomed(nint window);
        [DllImport("user32.dll")] internal static extern bool IsIconic(nint window);
        [DllImport("user32.dll")] internal static extern bool ShowWindowAsync(nint window, int command);
        [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(nint window);
        [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] internal static extern bool FlashWindowEx(ref FlashInfo info);
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern nint OpenProcess(uint access, bool inherit, int processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool QueryFullProcessImageName(
            nint process, uint flags, System.Text.StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] internal static extern bool CloseHandle(nint handle);

        /// <summary>
        /// Mirrors FLASHWINFO; Timeout stays 0.
        /// </summary>
        internal struct FlashInfo
        {
            internal uint Size;
            internal nint Window;
            internal uint Flags;
            internal uint Count;
            internal uint Timeout;
        }

        /// <summary>
        /// Mirrors UNICODE_STRING: lengths in bytes, Buffer pointing at UTF-16 text.
        /// </summary>
        internal struct UnicodeString
        {
            internal ushort Length;
            internal ushort MaximumLength;
            internal nint Buffer;
        }
    }
}
