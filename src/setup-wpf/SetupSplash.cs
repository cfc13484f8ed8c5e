using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Splash del setup: finestra piccola, centrata e in primo piano, con un proprio thread STA e un
/// proprio ciclo di messaggi (il thread principale resta bloccato in Process.WaitForExit).
/// Tutti i metodi si possono chiamare da qualsiasi thread.
/// </summary>
internal static class SetupSplash
{
    private static readonly object Sync = new object();
    private static readonly ManualResetEvent Ready = new ManualResetEvent(false);

    private static Thread thread;
    private static Form form;          // non null solo mentre la finestra esiste
    private static Label status;
    private static string statusText;
    private static bool stopped;
    private static volatile bool armed;

    /// <summary>Mostra la splash su un thread STA dedicato.</summary>
    internal static void Start(string product, string text, string exe)
    {
        lock (Sync)
        {
            // Stopped keeps a Start that comes after Stop from doing anything, so the splash
            // starts at most once and never restarts.
            if (thread != null || stopped) return;
            statusText = text;
            thread = new Thread(delegate() { Run(product, exe); });
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread, a splash that is still open does not keep the process alive
            // after the main thread ends.
            thread.IsBackground = true;
            thread.Start();
        }
    }

    /// <summary>Attende al massimo `milliseconds` che la splash sia a schermo.</summary>
    internal static void WaitReady(int milliseconds)
    {
        // Ready is also set in the finally of Run, so this wait ends early even when the window
        // fails or never appears.
        if (thread != null) Ready.WaitOne(milliseconds);
    }

    /// <summary>Cambia la riga di stato.</summary>
    internal static void Status(string text)
    {
        lock (Sync)
        {
            // The latest text is kept so that a window created later still shows it.
            statusText = text;
            // The label belongs to the splash thread, so the change is queued there.
            if (form != null) form.BeginInvoke(new MethodInvoker(delegate { status.Text = text; }));
        }
    }

    /// <summary>
    /// Da qui in poi la splash si chiude appena perde il primo piano (è comparsa la finestra
    /// dell'installer); prima resta, ad esempio mentre è aperto il prompt UAC.
    /// </summary>
    internal static void Arm()
    {
        armed = true;
    }

    /// <summary>
    /// Chiude la splash e ritorna quando non c'è più. Innocua se ripetuta, se la splash non è
    /// mai partita o se non è ancora a schermo (in quel caso non comparirà).
    /// </summary>
    internal static void Stop()
    {
        Thread t;
        lock (Sync)
        {
            stopped = true;
            if (form != null) form.BeginInvoke(new MethodInvoker(form.Close));
            t = thread;
        }
        // Not joining the splash thread from itself avoids waiting forever on its own message
        // loop.
        if (t != null && t != Thread.CurrentThread) t.Join();
    }

    private static void Run(string product, string exe)
    {
        try
        {
            Form f = new Form();
            f.Text = product;
            f.FormBorderStyle = FormBorderStyle.None;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.TopMost = true;
            f.ShowInTaskbar = false;
            f.BackColor = Color.White;
            f.ClientSize = new Size(380, 96);
            f.Paint += delegate(object s, PaintEventArgs e) { ControlPaint.DrawBorder(e.Graphics, f.ClientRectangle, Color.Gray, ButtonBorderStyle.Solid); };

            // Icona dell'eseguibile, se si riesce a leggerla.
            try
            {
                Icon icon = Icon.ExtractAssociatedIcon(exe);
                if (icon != null)
                {
                    PictureBox picture = new PictureBox();
                    picture.Image = icon.ToBitmap();
                    picture.SizeMode = PictureBoxSizeMode.CenterImage;
                    picture.SetBounds(20, 24, 48, 48);
                    f.Controls.Add(picture);
                }
            }
            catch (Exception) {}

            Label title = new Label();
            title.Text = product;
            title.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 12f, FontStyle.Bold);
            title.SetBounds(84, 24, 280, 26);
            f.Controls.Add(title);

            Label line = new Label();
            line.SetBounds(84, 54, 280, 20);
            f.Controls.Add(line);

            f.Shown += delegate { Ready.Set(); };
            // Armed is set from another thread and read here, hence volatile.
            f.Deactivate += delegate { if (armed) f.Close(); };
            f.FormClosed += delegate { lock (Sync) form = null; };

            // Sotto il lock: uno Stop arrivato prima di qui impedisce che la finestra compaia.
            lock (Sync)
            {
                if (stopped) { f.Dispose(); return; }
                line.Text = statusText;
                f.Show();
                // Form is published only after Show, so BeginInvoke from Status or Stop finds a
                // window handle.
                form = f;
                status = line;
            }
            Application.Run(f);
        }
        catch (Exception) {}  // la splash è accessoria: non deve mai fermare l'installazione
        finally
        {
            // Clears form even when an exception came before FormClosed, so later calls do not
            // touch a dead window.
            lock (Sync) form = null;
            Ready.Set();
        }
    }
}
