using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Bootstrap dell'installazione di Jalleza AI: estrae il kit accodato all'eseguibile, esegue
/// l'installazione con il runtime incluso e avvia l'applicazione per-utente.
/// Se serve l'elevazione, il padre rilancia il setup con «runas», prima tramite una copia ridotta
/// dell'eseguibile (che riceve `--source=<path>` del pacchetto originale) e poi con l'eseguibile stesso.
/// </summary>
internal static class JallezaSetup
{
    private const string Magic = "JALLEZA.SFX.0001";
    /// <summary>
    /// 48 = 16 bytes of ASCII magic + four Int64 values of 8 bytes each, read in that order from
    /// the end of the file.
    /// </summary>
    private const int TrailerSize = 48; // magic(16) + kitOff + kitLen + helperOff + helperLen

    // Prodotto visibile nella splash.
    private const string Product = "Jalleza AI Client";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfoEx
    {
        public int Size, Major, Minor, Build, Platform;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string CsdVersion;
        public ushort SpMajor, SpMinor, SuiteMask;
        public byte ProductType, Reserved;
    }

    private static readonly bool ElevateForInstall = false;

    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("ntdll.dll")] private static extern int RtlGetVersion(ref OsVersionInfoEx info);
    [DllImport("shell32.dll")] private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid folderId, uint flags, IntPtr token, out IntPtr path);

    // Windows 11 espone NT 10.0 nelle API moderne; major >= 10 copre Win10 e Win11 senza leggere il registro.
    private static int WindowsMajor()
    {
        OsVersionInfoEx info = new OsVersionInfoEx();
        info.Size = Marshal.SizeOf(typeof(OsVersionInfoEx));
        // Any nonzero status or a failed call is treated as major 10, so the version check passes
        // when the version cannot be read.
        try { return RtlGetVersion(ref info) == 0 ? info.Major : 10; }
        catch (Exception) { return 10; }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // The call may be unavailable, and a failure only leaves DPI scaling at its default.
        try { SetProcessDPIAware(); }
        catch (Exception) {}
        Application.EnableVisualStyles();

        // Requisiti: Windows a 64 bit e versione supportata.
        bool it = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it";
        if (!Environment.Is64BitOperatingSystem || WindowsMajor() < 10)
        {
            // Fail closes the splash before showing the error, although no splash has been started
            // yet at this point.
            Fail(it
                ? "Jalleza AI richiede Windows 10, Windows 11 o Windows Server 2019 o superiori a 64 bit."
                : "Jalleza AI requires 64-bit Windows 10, Windows 11 or Windows Server 2019 or higher.");
            return 1;
        }

        string exe = Assembly.GetExecutingAssembly().Location;

        // `--source=<path>` arriva all'istanza elevata avviata dalla copia ridotta: indica il
        // pacchetto originale da cui estrarre il kit.
        bool elevated = HasArg(args, "--elevated");
        string source = elevated ? ArgValue(args, "--source") : null;
        // A missing or nonexistent source falls back to this executable's own location.
        if (source != null && File.Exists(source)) exe = source;

        bool update = HasArg(args, "--update");
        // Only the exact value "1" disables elevation.
        bool noElevation = Environment.GetEnvironmentVariable("JALLEZA_SETUP_NO_ELEVATION") == "1";

        // Niente splash nell'istanza elevata né in modalità silenziosa.
        if (!elevated && !HasArg(args, "--silent"))
            SetupSplash.Start(Product, it ? "Avvio dell'installazione in corso..." : "Starting installer...", exe);

        // La splash va chiusa su ogni percorso di uscita.
        try
        {
            if (ElevateForInstall && !elevated && !update && !noElevation && !IsElevated())
                return RunElevated(exe, args, it);

            return RunInstaller(exe, args, it);
        }
        finally
        {
            // Stop is also called on earlier paths, so it has to tolerate being called more than
            // once.
            SetupSplash.Stop();
        }
    }

    /// <summary>Concede al figlio il diritto di portarsi in primo piano.</summary>
    private static void AllowForeground(Process p)
    {
        try { AllowSetForegroundWindow(p.Id); }
        catch (Exception) {}
    }

    /// <summary>
    /// Padre non elevato: scrive il contesto utente, rilancia il setup con «runas» (prima tramite la
    /// copia ridotta, poi con l'eseguibile stesso) e al termine avvia l'applicazione per-utente.
    /// </summary>
    private static int RunElevated(string exe, string[] args, bool it)
    {
        // Twelve hex characters of a fresh GUID keep concurrent setups in separate directories.
        string work = Path.Combine(Path.GetTempPath(), "jalleza-setup-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(work);
        try
        {
            string ctxFile = Path.Combine(work, "utente.json");
            // UTF-8 without a BOM, so the file starts directly with "{".
            File.WriteAllText(ctxFile, UserContextJson(), new UTF8Encoding(false));

            // Canale di ritorno: il setup (elevato) scrive qui il path dell'avvio per-utente, che
            // poi viene lanciato da questo processo (vedi LaunchFromFile).
            string launchFile = Path.Combine(work, "avvio.txt");

            StringBuilder sb = new StringBuilder("--elevated");
            sb.Append(' ').Append(Quote("--user-context=" + ctxFile));
            sb.Append(' ').Append(Quote("--launch-file=" + launchFile));
            // `--lang` is added only when the caller gave none, so the elevated child uses the
            // same language as this instance.
            if (ArgValue(args, "--lang") == null && !HasArg(args, "--lang"))
                sb.Append(" --lang=").Append(it ? "it" : "en");
            foreach (string a in args)
                sb.Append(' ').Append(Quote(a));

            string smallLauncher = SmallLauncher(exe, work);
            // The reduced copy is tried first when it could be built. The full executable is the
            // fallback.
            string[] attempts = smallLauncher != null ? new[] { smallLauncher, exe } : new[] { exe };
            Process start = null;
            // Attende che la splash sia pronta prima del prompt UAC.
            SetupSplash.WaitReady(1500);
            foreach (string child in attempts)
            {
                // The reduced copy carries no kit, so it gets `--source` pointing at the full
                // package. The `--elevated` flag that follows is what makes Main honour
                // `--source`.
                string launch = (child == smallLauncher ? Quote("--source=" + exe) + " " : "") + sb.ToString();
                ProcessStartInfo psi = new ProcessStartInfo(child, launch);
                psi.UseShellExecute = true;          // ShellExecute: l'unico path che prompta UAC
                psi.Verb = "runas";
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                try { start = Process.Start(psi); break; }
                catch (System.ComponentModel.Win32Exception e)
                {
                    if (e.NativeErrorCode == 1223)   // ERROR_CANCELLED: annullata al prompt UAC
                    {
                        // The splash is closed first so it does not cover the message box.
                        SetupSplash.Stop();
                        MessageBox.Show(it
                            ? "Per installare Jalleza AI servono i permessi di amministratore: servono a consentire l'accesso dalla rete locale (regola del firewall di Windows).\n\nAvvia di nuovo l'installer e scegli «Sì»."
                            : "Installing Jalleza AI requires administrator permission: it is needed to allow access from the local network (Windows Firewall rule).\n\nStart the installer again and choose \"Yes\".",
                            "Jalleza AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return 2;
                    }
                    // Se fallisce la copia ridotta si riprova con l'eseguibile originale.
                    if (child == exe) throw;
                }
            }
            // Process.Start with ShellExecute can return null without throwing.
            if (start == null) return 1;
            try
            {
                SetupSplash.Status(it ? "Preparazione dell'installazione..." : "Preparing the installer...");
                // Arm and the foreground right come after Start, because they need the child's
                // process id.
                SetupSplash.Arm(); AllowForeground(start);
                start.WaitForExit();
                SetupSplash.Stop(); // la splash non deve restare alle spalle dell'applicazione
                int code = start.ExitCode;

                // Il padre non è elevato: avvio diretto.
                LaunchFromFile(launchFile, false);
                return code;
            }
            finally
            {
                start.Dispose();
            }
        }
        catch (Exception e)
        {
            Fail((it ? "Impossibile avviare l'installazione di Jalleza AI:\n\n"
                     : "Cannot start the Jalleza AI setup:\n\n") + e.Message);
            return 1;
        }
        finally
        {
            Cleanup(work);
        }
    }

    /// <summary>
    /// Estrae il kit, esegue jalleza_install.py con il runtime incluso e avvia l'applicazione per-utente.
    /// </summary>
    private static int RunInstaller(string exe, string[] args, bool it)
    {
        string dir = null;
        try
        {
            byte[] kit;
            using (FileStream fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long kitOff, kitLen;
                if (!ReadTrailer(fs, out kitOff, out kitLen)) throw new InvalidDataException();
                fs.Seek(kitOff, SeekOrigin.Begin);
                // The cast cannot truncate because ReadTrailer rejects kitLen above int.MaxValue.
                // ReadBytes returns fewer bytes if the file ends early, and the check below
                // catches that.
                kit = new BinaryReader(fs).ReadBytes((int)kitLen);
                if (kit.Length != kitLen) throw new InvalidDataException();
            }

            // This is a fresh directory per run, and it is deleted in the finally block below.
            dir = Path.Combine(Path.GetTempPath(), "jalleza-setup-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(dir);
            string baseFull = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
            using (ZipArchive z = new ZipArchive(new MemoryStream(kit), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in z.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // baseFull ends with a separator, so a sibling directory sharing the same
                    // prefix (for example the same name plus "2") does not pass the check.
                    if (!target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(); // zip-slip
                    // Zip directory entries have names ending in "/" and carry no data.
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(target);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream src = entry.Open(), dst = File.Create(target)) src.CopyTo(dst);
                    }
                }
            }

            // Canale di ritorno: nel percorso elevato `--launch-file` arriva dal padre.
            string launchFile = ArgValue(args, "--launch-file");
            // The launch file path comes from the parent in the elevated flow. Without it this
            // instance reads its own file from the extraction directory.
            bool launchInternal = (launchFile == null);   // senza padre: l'avvio lo fa questa istanza
            if (launchInternal) launchFile = Path.Combine(dir, "avvio.txt");

            StringBuilder psb = new StringBuilder();
            // Python's -B option stops .pyc files from being written into the extraction directory
            // while it is in use.
            psb.Append("-B ").Append(Quote(Path.Combine(dir, "jalleza_install.py")));
            psb.Append(" install --payload ").Append(Quote(exe));
            if (launchInternal) psb.Append(' ').Append(Quote("--launch-file=" + launchFile));
            foreach (string a in args)
                if (!a.StartsWith("--source=")) psb.Append(' ').Append(Quote(a));
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "runtime", "pythonw.exe"), psb.ToString());
            psi.UseShellExecute = false;
            psi.WorkingDirectory = dir;
            SetupSplash.WaitReady(1500);
            int code;
            using (Process p = Process.Start(psi))
            {
                SetupSplash.Arm(); AllowForeground(p);
                p.WaitForExit();
                code = p.ExitCode;
            }

            // Stop runs before the launch so the app window is not left behind the splash.
            SetupSplash.Stop(); // la splash non deve restare alle spalle dell'applicazione
            // When this instance runs as administrator, the app is started through explorer.exe so
            // it does not inherit elevation.
            if (launchInternal) LaunchFromFile(launchFile, IsElevated());
            return code;
        }
        catch (InvalidDataException)
        {
            Fail(it ? "L'installer è danneggiato o incompleto.\n\nScaricalo di nuovo da https://download.jalleza.example/"
                    : "The installer is damaged or incomplete.\n\nDownload it again from https://download.jalleza.example/");
            return 1;
        }
        catch (Exception e)
        {
            Fail((it ? "Impossibile avviare l'installazione di Jalleza AI:\n\n"
                     : "Cannot start the Jalleza AI setup:\n\n") + e.Message);
            return 1;
        }
        finally
        {
            if (dir != null) Cleanup(dir);    // sempre, anche su eccezione: niente file temporanei abbandonati
        }
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────

    private static bool ReadTrailer(FileStream fs, out long kitOff, out long kitLen)
    {
        kitOff = kitLen = 0;
        if (fs.Length < TrailerSize) return false;
        fs.Seek(-TrailerSize, SeekOrigin.End);
        BinaryReader r = new BinaryReader(fs);
        string magic = Encoding.ASCII.GetString(r.ReadBytes(Magic.Length));
        kitOff = r.ReadInt64();
        kitLen = r.ReadInt64();
        long helperOff = r.ReadInt64();
        long helperLen = r.ReadInt64();
        long payloadEnd = fs.Length - TrailerSize;
        // All four offsets must point inside the payload that precedes the trailer. The helper
        // fields are only checked for range, never read. kitLen is capped at int.MaxValue so
        // callers can cast it to int when reading the kit into one array.
        return magic == Magic && kitOff > 0 && kitLen > 0 && kitLen <= int.MaxValue
            && kitOff + kitLen <= payloadEnd && helperOff > 0 && helperLen > 0
            && helperOff + helperLen <= payloadEnd;
    }

    /// <summary>Copia ridotta del setup: solo la parte eseguibile che precede il kit.</summary>
    private static string SmallLauncher(string exe, string work)
    {
        try
        {
            using (FileStream src = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long kitOff, kitLen;
                // kitOff is also the size of the executable stub in front of the kit. 8388608 = 8
                // × 1024 × 1024.
                if (!ReadTrailer(src, out kitOff, out kitLen) || kitOff > 8388608) return null; // > 8 MiB: sospetto
                src.Seek(0, SeekOrigin.Begin);
                byte[] buf = new BinaryReader(src).ReadBytes((int)kitOff);
                // The stub must begin with the PE "MZ" signature. buf[0] and buf[1] exist because
                // the length check above has passed and kitOff > 0.
                if (buf.Length != kitOff || buf[0] != 0x4D || buf[1] != 0x5A) return null; // MZ
                string path = Path.Combine(work, Path.GetFileName(exe));
                File.WriteAllBytes(path, buf);
                return path;
            }
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Lancia l'avvio per-utente indicato dal file scritto dal setup: una riga = path completo
    /// dell'avvio. Con `deElevate` passa da explorer.exe, così non eredita l'elevazione;
    /// nessuna finestra d'errore.
    /// </summary>
    private static void LaunchFromFile(string file, bool deElevate)
    {
        try
        {
            // An absent or empty file, or a target that does not exist, means nothing is launched.
            if (!File.Exists(file)) return;
            string launch = File.ReadAllText(file, Encoding.UTF8).Trim();
            if (launch.Length == 0 || !File.Exists(launch)) return;

            ProcessStartInfo psi;
            if (deElevate)
            {
                psi = new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                    Quote(launch));
                psi.UseShellExecute = false;
            }
            else
            {
                psi = new ProcessStartInfo(launch);
                psi.UseShellExecute = true;
            }
            psi.WorkingDirectory = Path.GetDirectoryName(launch);
            Process p = Process.Start(psi);
            // Dispose only releases the handle, and the launched app keeps running.
            if (p != null) p.Dispose();
        }
        catch (Exception) { /* silenzioso */ }
    }

    private static bool IsElevated()
    {
        using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static bool HasArg(string[] args, string name)
    {
        foreach (string a in args) if (a == name) return true;
        return false;
    }

    private static string ArgValue(string[] args, string name)
    {
        // Only the first matching `name=` argument counts, and a bare `name` without "=" is not
        // matched.
        foreach (string a in args) if (a.StartsWith(name + "=")) return a.Substring(name.Length + 1);
        return null;
    }

    /// <summary>
    /// SID dell'utente, percorsi reali delle Known Folder e variabili OneDrive, letti prima
    /// dell'elevazione e passati all'istanza elevata tramite `--user-context=<path>`.
    /// </summary>
    private static string UserContextJson()
    {
        string[,] folders = {
            { "Documents",        "FDD39AD0-238F-46AF-ADB4-6C85480369C7" },
            { "Desktop",          "B4BFCC3A-DB2C-424C-B029-7FE99A87C641" },
            { "LocalAppData",     "F1B32785-6FBA-4FCF-9D55-7B8E7F157091" },
            { "UserProgramFiles", "5CD7AEE2-2219-4A67-B85D-6C9CE15660CB" },
            { "Programs",         "A77F5D77-2E2B-44C3-A6A2-ABA601054A51" },
            { "Profile",          "5E6C858F-0E22-4760-9AFE-EA3317B67173" }
        };

        StringBuilder sb = new StringBuilder("{");
        using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            sb.Append("\"sid\":").Append(Json(id.User.Value));

        sb.Append(",\"folders\":{");
        bool first = true;
        for (int i = 0; i < folders.GetLength(0); i++)
        {
            // If the shell call fails, the folder is left out of the JSON rather than written as
            // null.
            string value = KnownFolder(folders[i, 1]);
            if (value == null) continue;
            if (!first) sb.Append(',');
            first = false;
            sb.Append(Json(folders[i, 0])).Append(':').Append(Json(value));
        }

        sb.Append("},\"env\":{");
        first = true;
        foreach (string name in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (String.IsNullOrEmpty(value)) continue;
            if (!first) sb.Append(',');
            first = false;
            sb.Append(Json(name)).Append(':').Append(Json(value));
        }
        sb.Append("}}");
        return sb.ToString();
    }

    private static string KnownFolder(string id)
    {
        IntPtr raw;
        // KF_FLAG_CREATE: crea la cartella se non esiste.
        const uint Create = 0x00008000;
        // A nonzero HRESULT means failure. Only a successful call returns memory that must be
        // freed with CoTaskMemFree.
        if (SHGetKnownFolderPath(new Guid(id), Create, IntPtr.Zero, out raw) != 0) return null;
        try { return Marshal.PtrToStringUni(raw); }
        finally { Marshal.FreeCoTaskMem(raw); }
    }

    // Stringa JSON minimale (niente dipendenze): escape di ", \ e dei caratteri di controllo.
    private static string Json(string s)
    {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '\\' || c == '"') b.Append('\\').Append(c);
            else if (c < 0x20) b.AppendFormat("\\u{0:x4}", (int)c);
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    // Regole standard di quoting per le argv CRT (MSDN: Parsing C++ Command-Line Arguments).
    private static string Quote(string s)
    {
        // An empty string still gets quoted as `""`, so it stays a separate argument.
        if (s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return s;
        StringBuilder b = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in s)
        {
            if (c == '\\') { backslashes++; continue; }
            // A quote is preceded by its run of backslashes doubled plus one escaping backslash.
            // For example, `say "hi"` becomes `"say \"hi\""`.
            if (c == '"') { b.Append('\\', backslashes * 2 + 1).Append('"'); backslashes = 0; continue; }
            b.Append('\\', backslashes).Append(c); backslashes = 0;
        }
        // For example, `C:\a b\` becomes `"C:\a b\\"`, so the final backslash does not escape the
        // closing quote.
        b.Append('\\', backslashes * 2);   // backslash finali raddoppiati prima della virgoletta di chiusura
        return b.Append('"').ToString();
    }

    private static void Cleanup(string dir)
    {
        // Up to 40 attempts with a 250 ms pause after each failure, about 10 s in total. After
        // that the directory is left in place without an error.
        for (int i = 0; i < 40; i++)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch (Exception) { Thread.Sleep(250); continue; }  // file ancora in uso
            break;
        }
    }

    private static void Fail(string text)
    {
        SetupSplash.Stop();
        MessageBox.Show(text, "Jalleza AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
