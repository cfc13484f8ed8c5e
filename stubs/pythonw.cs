// Stand-in per il runtime Python del kit (runtime/pythonw.exe): esegue il python3 di questa
// macchina con gli stessi argomenti, nella stessa cartella, e ne restituisce il codice d'uscita.
// È un .exe gestito perché Mono lo avvia tramite mono anche senza bit di esecuzione.
using System;
using System.Diagnostics;
using System.Text;

internal static class PythonW
{
    private static int Main(string[] args)
    {
        // Mono divide gli argomenti con le regole della shell: virgolette doppie con \ e " protetti.
        StringBuilder sb = new StringBuilder();
        foreach (string a in args)
            sb.Append(sb.Length > 0 ? " \"" : "\"").Append(a.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');

        ProcessStartInfo psi = new ProcessStartInfo("python3", sb.ToString());
        psi.UseShellExecute = false;
        psi.WorkingDirectory = Environment.CurrentDirectory;
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
