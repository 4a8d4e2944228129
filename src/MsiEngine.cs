/*
 * Runs an MSI package through msi.dll in the current process and turns the installer's callbacks
 * into an overall progress fraction and named setup steps. Install hides the installer's own
 * dialogs apart from elevation prompts, registers OnMessage as the external UI handler and turns
 * on appended verbose logging. It then clears the progress counters and asks for a repair when the
 * package's ProductCode is already installed. During MsiInstallProductW, OnMessage sends progress
 * records to OnProgress and Advance, which share total, position, direction and phase. Action
 * messages go to OnActionStart and OnActionData, which report steps, and errors are kept in
 * LastError.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PreviewMonitorSetup {

// Drives the PreviewMonitor.msi through msi.dll in-process rather than by
// launching msiexec, so the progress and the steps come straight from the
// engine's own messages while the install log is written alongside.
internal sealed class MsiEngine
{
    /// <summary>
    /// Return codes Install passes back from MsiInstallProductW: 1602 is the user cancelling and
    /// 3010 is success that needs a restart.
    /// </summary>
    public const int Success = 0;
    public const int UserExit = 1602;
    public const int SuccessRebootRequired = 3010;

    /// <summary>
    /// Trimmed text of the latest non-blank error or fatal-exit message; Install sets it to null
    /// before each run.
    /// </summary>
    public string LastError { get; private set; }

    public int Install(string msiPath, string logPath, IntPtr owner)
    {
        // Only UAC prompts are left to the installer, parented to owner; everything else reaches
        // the handler registered next.
        MsiSetInternalUI(INSTALLUILEVEL_NONE | INSTALLUILEVEL_UACONLY, ref owner);
        MsiSetExternalUIW(handler,
            INSTALLLOGMODE_FATALEXIT | INSTALLLOGMODE_ERROR | INSTALLLOGMODE_WARNING | INSTALLLOGMODE_USER
                | INSTALLLOGMODE_ACTIONSTART | INSTALLLOGMODE_ACTIONDATA | INSTALLLOGMODE_PROGRESS,
            IntPtr.Zero);
        // Lines are appended and flushed one by one, so an interrupted install still leaves its
        // last lines in the log.
        MsiEnableLogW(
            INSTALLLOGMODE_FATALEXIT | INSTALLLOGMODE_ERROR | INSTALLLOGMODE_WARNING
                | INSTALLLOGMODE_USER | INSTALLLOGMODE_INFO | INSTALLLOGMODE_RESOLVESOURCE
                | INSTALLLOGMODE_OUTOFDISKSPACE | INSTALLLOGMODE_ACTIONSTART
                | INSTALLLOGMODE_ACTIONDATA | INSTALLLOGMODE_PROGRESS | INSTALLLOGMODE_COMMONDATA
                | INSTALLLOGMODE_VERBOSE | INSTALLLOGMODE_EXTRADEBUG,
            logPath,
            INSTALLLOGATTRIBUTES_APPEND | INSTALLLOGATTRIBUTES_FLUSHEACHLINE);

        // Cleared before each run; reported must restart at zero or the throttle in Advance would
        // hold back the early updates.
        total = position = 0;
        reported = 0;
        LastError = null;

        var property = "REBOOT=ReallySuppress";
        var productCode = ReadProductCode(msiPath);
        // State 5 means the product is already installed; REINSTALLMODE vamus then recaches the
        // package and rewrites every file, the machine and user registry entries and the
        // shortcuts.
        if (productCode != null && MsiQueryProductStateW(productCode) == INSTALLSTATE_DEFAULT)
        {
            property += " REINSTALL=ALL REINSTALLMODE=vamus";
        }

        Log.Write("install: ProductCode " + (productCode ?? "unreadable")
            + (property.Contains("REINSTALL=") ? ", already installed, repairing" : ", new install or upgrade"));
        var result = MsiInstallProductW(msiPath, property);

        MsiSetExternalUIW(null, 0, IntPtr.Zero);
        // msi.dll holds the delegate only as a function pointer, so it is kept reachable until the
        // handler has been unregistered.
        GC.KeepAlive(handler);
        return (int)result;
    }

    private readonly IProgress<double> fraction;
    private readonly IProgress<string> step;
    private readonly InstallUiHandler handler;
    /// <summary>
    /// Ticks of the current phase; when forward is false, position counts down from total.
    /// </summary>
    private long total;
    private long position;
    private bool forward = true;
    private bool generatingScript;
    /// <summary>
    /// Set by a type 1 progress record; each ActionData message then advances by
    /// ticksPerActionData.
    /// </summary>
    private bool actionDataTicks;
    private long ticksPerActionData;
    private double reported;
    /// <summary>
    /// True from the start of the firewall exceptions action until the next action starts.
    /// </summary>
    private bool firewallRunning;

    public MsiEngine(IProgress<double> fraction, IProgress<string> step)
    {
        this.fraction = fraction;
        this.step = step;
        handler = OnMessage;
    }

    [DllImport("msi.dll")] static extern int MsiSetInternalUI(int uiLevel, ref IntPtr owner);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr MsiSetExternalUIW(InstallUiHandler handler, uint messageFilter, IntPtr context);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiEnableLogW(uint logMode, string logFile, uint logAttributes);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiInstallProductW(string packagePath, string commandLine);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern int MsiQueryProductStateW(string productCode);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiOpenDatabaseW(string databasePath, IntPtr persist, out IntPtr database);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiDatabaseOpenViewW(IntPtr database, string query, out IntPtr view);
    [DllImport("msi.dll")] static extern uint MsiViewExecute(IntPtr view, IntPtr record);
    [DllImport("msi.dll")] static extern uint MsiViewFetch(IntPtr view, out IntPtr record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    static extern uint MsiRecordGetStringW(IntPtr record, uint field, StringBuilder value, ref uint size);
    [DllImport("msi.dll")] static extern uint MsiCloseHandle(IntPtr handle);
    /// <summary>
    /// Matches one progress field such as "2: 1500": a single-digit field number and a value that
    /// may be negative.
    /// </summary>
    private static readonly Regex ProgressField = new Regex(@"(\d):\s*(-?\d+)", RegexOptions.Compiled);

    /// <summary>
    /// The mask keeps the top byte, which holds the message type. IDOK marks a message as handled;
    /// every other type, errors included, returns 0.
    /// </summary>
    private int OnMessage(IntPtr context, uint messageType, string message)
    {
        switch (messageType & INSTALLMESSAGE_TYPEMASK)
        {
            case INSTALLMESSAGE_PROGRESS:
                OnProgress(message);
                return IDOK;
            case INSTALLMESSAGE_ACTIONSTART:
                OnActionStart(message);
                return IDOK;
            case INSTALLMESSAGE_ACTIONDATA:
                if (actionDataTicks)
                {
                    Advance(ticksPerActionData);
                }
                OnActionData(message);
                return IDOK;
            case INSTALLMESSAGE_FATALEXIT:
            case INSTALLMESSAGE_ERROR:
                if (!string.IsNullOrWhiteSpace(message))
                {
                    LastError = message.Trim();
                }
                return 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Fields that are absent or unparsable stay 0, so a record with no fields is handled as a
    /// reset with total 0. For example, "1: 0 2: 5000 3: 0 4: 0" starts a forward execution phase
    /// of 5000 ticks at position 0, and "1: 2 2: 250" then moves it to 250.
    /// </summary>
    private void OnProgress(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        var fields = new long[5];
        foreach (Match match in ProgressField.Matches(message))
        {
            int index = match.Groups[1].Value[0] - '0';
            if (index >= 1 && index <= 4)
            {
                long.TryParse(match.Groups[2].Value, out fields[index]);
            }
        }

        switch (fields[1])
        {
            case 0:
                total = fields[2];
                forward = fields[3] == 0;
                position = forward ? 0 : total;
                actionDataTicks = false;
                generatingScript = fields[4] == 1;
                break;
            case 1:
                actionDataTicks = fields[3] == 1;
                ticksPerActionData = fields[2];
                break;
            case 2:
                Advance(fields[2]);
                break;
            case 3:
                total += fields[2];
                break;
        }
    }

    /// <summary>
    /// Script generation fills 0 to 0.1 and execution fills 0.1 to 1. With total 2000 and position
    /// 1000 during execution, value is 0.5 and overall is 0.1 + 0.45 = 0.55. Nothing is reported
    /// while total is not positive.
    /// </summary>
    private void Advance(long ticks)
    {
        if (total <= 0)
        {
            return;
        }

        position += forward ? ticks : -ticks;
        double value = Math.Max(0, Math.Min(1, (double)position / total));
        double overall = generatingScript ? value * 0.1 : 0.1 + value * 0.9;
        // Only rises of more than half a percent are reported, so the fraction never goes back and
        // the UI gets fewer updates. Reaching 1 is reported even when the rise is smaller.
        if (overall > reported + 0.005 || (overall >= 1 && reported < 1))
        {
            reported = overall;
            fraction.Report(overall);
        }
    }

    /// <summary>
    /// An action start marks only a beginning, so the firewall step is reported when the next
    /// action starts after the firewall exceptions action. Messages during script generation are
    /// skipped.
    /// </summary>
    private void OnActionStart(string message)
    {
        if (generatingScript || string.IsNullOrEmpty(message))
        {
            return;
        }

        bool firewall = message.IndexOf("ExecFirewallExceptionsInstall", StringComparison.OrdinalIgnoreCase) >= 0;
        if (firewallRunning && !firewall)
        {
            firewallRunning = false;
            step.Report(SetupSteps.Firewall);
        }
        if (firewall)
        {
            firewallRunning = true;
        }
    }

    /// <summary>
    /// A match on one of these file names reports its step each time such a message arrives.
    /// </summary>
    private void OnActionData(string message)
    {
        if (generatingScript || string.IsNullOrEmpty(message))
        {
            return;
        }

        if (message.IndexOf("PremiereLiveCtrl.acsrf", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            step.Report(SetupSteps.ControlSurface);
        }
        else if (message.IndexOf("PremiereLive.prm", StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("PremiereLiveAE.aex", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            step.Report(SetupSteps.Plugin);
        }
    }

    private const int INSTALLUILEVEL_NONE = 2;
    private const int INSTALLUILEVEL_UACONLY = 512;
    private const uint INSTALLMESSAGE_TYPEMASK = 0xFF000000;
    private const uint INSTALLMESSAGE_FATALEXIT = 0x00000000;
    private const uint INSTALLMESSAGE_ERROR = 0x01000000;
    private const uint INSTALLMESSAGE_WARNING = 0x02000000;
    private const uint INSTALLMESSAGE_USER = 0x03000000;
    private const uint INSTALLMESSAGE_ACTIONSTART = 0x08000000;
    private const uint INSTALLMESSAGE_ACTIONDATA = 0x09000000;
    private const uint INSTALLMESSAGE_PROGRESS = 0x0A000000;
    private const uint INSTALLLOGMODE_FATALEXIT = 1;
    private const uint INSTALLLOGMODE_ERROR = 2;
    private const uint INSTALLLOGMODE_WARNING = 4;
    private const uint INSTALLLOGMODE_USER = 8;
    private const uint INSTALLLOGMODE_INFO = 16;
    private const uint INSTALLLOGMODE_RESOLVESOURCE = 64;
    private const uint INSTALLLOGMODE_OUTOFDISKSPACE = 128;
    private const uint INSTALLLOGMODE_ACTIONSTART = 256;
    private const uint INSTALLLOGMODE_ACTIONDATA = 512;
    private const uint INSTALLLOGMODE_PROGRESS = 1024;
    private const uint INSTALLLOGMODE_PROPERTYDUMP = 1024;
    private const uint INSTALLLOGMODE_COMMONDATA = 2048;
    private const uint INSTALLLOGMODE_VERBOSE = 4096;
    private const uint INSTALLLOGMODE_EXTRADEBUG = 8192;
    private const uint INSTALLLOGATTRIBUTES_APPEND = 1;
    private const uint INSTALLLOGATTRIBUTES_FLUSHEACHLINE = 2;
    private const int IDOK = 1;
    private const int INSTALLSTATE_DEFAULT = 5;
    private const int ERROR_MORE_DATA = 234;

    /// <summary>
    /// Returns null when the database cannot be opened, the query fails, no row comes back or the
    /// value is empty.
    /// </summary>
    private static string ReadProductCode(string msiPath)
    {
        IntPtr database = IntPtr.Zero, view = IntPtr.Zero, record = IntPtr.Zero;
        try
        {
            // A zero persist argument opens the package read-only. The chain stops at the first
            // failing call, and the finally block closes whichever handles were opened.
            if (MsiOpenDatabaseW(msiPath, IntPtr.Zero, out database) != 0
                || MsiDatabaseOpenViewW(database, "SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'", out view) != 0
                || MsiViewExecute(view, IntPtr.Zero) != 0
                || MsiViewFetch(view, out record) != 0)
            {
                return null;
            }

            var value = new StringBuilder(64);
            uint size = (uint)value.Capacity;
            uint status = MsiRecordGetStringW(record, 1, value, ref size);
            // The size returned here excludes the terminating null, so one is added before the
            // second read.
            if (status == ERROR_MORE_DATA)
            {
                value.Capacity = (int)++size;
                status = MsiRecordGetStringW(record, 1, value, ref size);
            }
            return status == 0 && value.Length > 0 ? value.ToString() : null;
        }
        finally
        {
            if (record != IntPtr.Zero) MsiCloseHandle(record);
            if (view != IntPtr.Zero) MsiCloseHandle(view);
            if (database != IntPtr.Zero) MsiCloseHandle(database);
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
    private delegate int InstallUiHandler(IntPtr context, uint messageType, string message);
}

}
