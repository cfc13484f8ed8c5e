// Stand-in per explorer.exe di Windows nell'avvio senza elevazione (LaunchFromFile): apre il
// file ricevuto con UseShellExecute = true e termina. Mono lo cerca nel PATH.
using System.Diagnostics;

internal static class Explorer
{
    private static int Main(string[] args)
    {
        if (args.Length == 0) return 1;
        ProcessStartInfo psi = new ProcessStartInfo(args[0]);
        psi.UseShellExecute = true;
        Process p = Process.Start(psi);
        if (p != null) p.Dispose();
        return 0;
    }
}
