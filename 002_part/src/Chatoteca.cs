/*
 * Runs a single-instance tray icon that launches a background Python engine, polls it over a
 * loopback HTTP API and shows its state as a green, yellow or red icon. Main holds a named mutex,
 * and a second launch only signals a named event, which the first instance turns into a status
 * balloon on the UI thread. Two Forms timers drive the work. Every 15 seconds Revisar reads the
 * status endpoint and decides whether to restart the engine, and every 2 seconds MirarCopia reads
 * copy progress. The color field is shared state: Pintar writes it, and MirarCopia and Globo read
 * it to choose text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Chatoteca, la bandejita (ícono + ventana de estado).
/// Enciende el motor en silencio, lo vigila, reinicia si deja de responder,
/// avisa cuando se actualiza y muestra la ventana de la copia cuando empieza a bajar.
/// </summary>
internal static class Programa {
    /// <summary>
    /// Marks the process DPI-aware so Windows does not bitmap-stretch the icon and windows on
    /// scaled displays.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main(string[] args) {
        // Any failure here is swallowed, and the app runs with default scaling.
        try { SetProcessDPIAware(); } catch {}
        // Un solo Chatoteca: un segundo no compite con el primero; en su lugar despierta al que ya está.
        bool primera;
        // The mutex is created already owned, and `primera` is true only if this call created it.
        // The using block keeps it alive for the whole Application.Run, so later launches find it
        // taken.
        using (new Mutex(true, @"Local\ChatotecaBandeja", out primera)) {
            EventWaitHandle mostrar = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ChatotecaMostrar");
            // A later instance wakes the running one and exits. The event is auto-reset, so each
            // Set wakes the waiter once.
            if (!primera) { mostrar.Set(); return; }
            Application.EnableVisualStyles();
            // A first argument of "/primera" marks a fresh install, which lets Revisar open the
            // account page once.
            Application.Run(new Bandeja(args.Length > 0 && args[0] == "/primera", mostrar));
        }
    }
}

internal class Bandeja : ApplicationContext {
    /// <summary>
    /// Folder of the running executable, used to find python\pythonw.exe and as the engine's
    /// working directory.
    /// </summary>
    private readonly string programa = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// Data folder under the user profile, passed to the engine as its argument and holding
    /// icono.log.
    /// </summary>
    private readonly string archivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Chatoteca");
    private const string CUENTA = "https://cuentas.example/chatoteca/cuenta.html";
    private const string ESTADO = "http://127.0.0.1:8765/local/estado";
    /// <summary>
    /// Port 8765 on loopback. The status URL is polled, and the exit URL receives a POST asking the
    /// engine to stop.
    /// </summary>
    private const string SALIR = "http://127.0.0.1:8765/local/salir";

    private readonly NotifyIcon icono = new NotifyIcon();
    /// <summary>
    /// Disabled menu items serve as read-only labels. The address line stays hidden until the
    /// status reply carries an ip.
    /// </summary>
    private readonly ToolStripMenuItem lineaEstado = new ToolStripMenuItem("Chatoteca") { Enabled = false };
    private readonly ToolStripMenuItem lineaDireccion = new ToolStripMenuItem("") { Enabled = false, Visible = false };
    /// <summary>
    /// Forms timers tick on the UI thread, so their handlers never run at the same time as menu
    /// clicks.
    /// </summary>
    private readonly System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer { Interval = 15000 };
    private readonly System.Windows.Forms.Timer relojCopia = new System.Windows.Forms.Timer { Interval = 2000 };
    private Process proceso;
    /// <summary>
    /// Consecutive unanswered checks counted after the startup grace period. It resets on any
    /// answer and on every restart.
    /// </summary>
    private int fallas;
    /// <summary>
    /// Restarts since the last quiet spell. It sets the pause length in Revisar and goes back to
    /// zero 30 minutes after the last restart.
    /// </summary>
    private int reinicios;
    private bool copiaVista;
    private readonly Icon verde, amarillo, rojo;
    private string textoCopia = "";
    private bool avisoPrimeraDado;
    private readonly bool primera;
    private DateTime arranque = DateTime.MinValue;
    /// <summary>
    /// MinValue makes the first pause check in Revisar pass at once.
    /// </summary>
    private DateTime ultimoReinicio = DateTime.MinValue;
    /// <summary>
    /// Starts empty so the first Pintar call always differs from it and sets the icon.
    /// </summary>
    private string color = "";

    public Bandeja(bool primera, EventWaitHandle mostrar) {
        this.primera = primera;
        verde = Dibujo("bandeja-verde.png");
        amarillo = Dibujo("bandeja-amarillo.png");
        rojo = Dibujo("bandeja-rojo.png");

        // Los tres puntitos (clic derecho en abajo): lo que hace falta día a día.
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add(lineaEstado);
        menu.Items.Add(lineaDireccion);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Ver la copia de mi WhatsApp…", null, delegate { VentanaCopia.Mostrar(true); });
        menu.Items.Add("Mi clave de WhatsApp…", null, delegate { VentanaClave.Mostrar(); });
        menu.Items.Add("Mover mi biblioteca…", null, delegate { VentanaMover.Mostrar(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Reiniciar", null, delegate { Reiniciar("pedido por el usuario"); });
        menu.Items.Add("Ver mi cuenta", null, delegate { Abrir(CUENTA); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir", null, delegate { Salir(); });

        icono.ContextMenuStrip = menu;
        icono.Icon = amarillo;
        icono.Text = "Chatoteca: arrancando…";
        icono.Visible = true;
        // A left click shows the status balloon, and a right click opens the menu.
        icono.MouseClick += delegate(object s, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) Globo();
        };

        // Si el usuario abre Chatoteca otra vez, el que ya está muestra su globo.
        SynchronizationContext sync = SynchronizationContext.Current;
        // Waits on the named event from a pool thread, repeating forever (timeout -1, not once
        // only). Post moves Globo onto the UI thread that owns the icon.
        ThreadPool.RegisterWaitForSingleObject(mostrar, delegate(object o, bool t) {
            sync.Post(delegate(object _) { Globo(); }, null);
        }, null, -1, false);

        reloj.Tick += delegate { Revisar(); };
        reloj.Start();
        relojCopia.Tick += delegate { MirarCopia(); };
        relojCopia.Start();

        // el motor ya puede estar corriendo (lo inició el instalador): no se toca
        if (!Responde()) Arrancar();
        // Runs one check right away so the icon does not wait 15 seconds for its first real state.
        Revisar();
    }

    // ----- el motor: se enciende y se vigila solo -----

    private void Arrancar() {
        try {
            string exe = Path.Combine(programa, "python\\pythonw.exe");
            // The data folder is quoted because the profile path may contain spaces. pythonw plus
            // CreateNoWindow keep a console from appearing.
            proceso = Process.Start(new ProcessStartInfo {
                FileName = exe,
                Arguments = "-m chatoteca \"" + archivo + "\"",
                WorkingDirectory = programa,
                UseShellExecute = false, CreateNoWindow = true
            });
            // Starts the 40-second grace period during which Revisar shows "arrancando" instead of
            // counting failures.
            arranque = DateTime.Now;
            Anotar("Programa arrancado");
        } catch (Exception x) {
            // salgo sin avisar: el error queda en el registro
            Anotar("No arrancó: " + x.GetType().Name);
        }
    }

    private void Detener() {
        // Asks politely first, with a 3-second limit. Errors are ignored because the engine may
        // already be down.
        try { Pedir(SALIR, "POST", 3000); } catch {}
        Thread.Sleep(800);
        // Only a process this tray started can be killed. An engine started by the installer is
        // reached only by the POST above.
        try { if (proceso != null && !proceso.HasExited) proceso.Kill(); } catch {}
        proceso = null;
    }

    /// <summary>
    /// Paints red before the blocking stop/start so the user sees the restart, then records time
    /// and count for the pause rule in Revisar.
    /// </summary>
    private void Reiniciar(string motivo) {
        Anotar("Reinicio: " + motivo);
        Pintar("rojo", "Chatoteca: reiniciando…");
        Detener();
        Thread.Sleep(1000);
        Arrancar();
        fallas = 0;
        ultimoReinicio = DateTime.Now;
        reinicios++;
    }

    private bool ocupado;

    private void Revisar() {
        // Skips a check that arrives while another is still running. The finally below clears the
        // flag even if a step throws.
        if (ocupado) return; ocupado = true;
        try {
        string dice = null;
        try { dice = Pedir(ESTADO, "GET", 4000); } catch {}
        if (dice != null) {
            fallas = 0;
            // Matched as literal text, so it counts only when the engine writes exactly one space
            // between the colon and true.
            bool vinculada = dice.Contains("\"vinculada\": true");
            string actualizacion = Campo(dice, "actualizacion");
            string ip = Campo(dice, "ip");
            lineaDireccion.Text = "Dirección para el celular: " + ip;
            // Campo returns "" for a missing field, which hides the address line.
            lineaDireccion.Visible = ip.Length > 0;
            // Priority order: an update in progress wins over "not linked", which wins over
            // "working".
            if (actualizacion == "bajando" || actualizacion == "instalando") {
                Pintar("amarillo", "Chatoteca: actualizándose…");
            } else if (!vinculada) {
                Pintar("amarillo", "Chatoteca: falta entrar desde el celular");
                // recién instalada, se abre la página de la cuenta — pero solo en la
                // primera instalación de verdad: una instalación sobre una copia hecha no
                // debe estorbar a quien ya está trabajando
                if (primera && !avisoPrimeraDado) {
                    avisoPrimeraDado = true;
                    // The pc and nombre fields from the status reply are URL-escaped into the
                    // query string.
                    Abrir(CUENTA + "?pc=" + Uri.EscapeDataString(Campo(dice, "pc")) + "&nombre=" + Uri.EscapeDataString(Campo(dice, "nombre")));
                    icono.ShowBalloonTip(15000, "Chatoteca quedó instalada",
                        "Ahora abre el app Chatoteca en tu celular (en el mismo Wi-Fi) y entra con tu cuenta. Aquí no tienes que hacer nada más.",
                        ToolTipIcon.Info);
                }
            } else {
                // While a copy is running, the green tooltip shows MirarCopia's progress text
                // instead of the plain message.
                Pintar("verde", textoCopia.Length > 0 ? textoCopia : "Chatoteca: funcionando");
            }
        } else {
            // Only knows about a process this tray launched. With proceso null, vivo is false.
            bool vivo = proceso != null && !proceso.HasExited;
            // Grace period: a live process younger than 40 seconds is treated as still starting,
            // and no failure is counted.
            if (vivo && (DateTime.Now - arranque).TotalSeconds < 40) {
                Pintar("amarillo", "Chatoteca: arrancando…");
            } else {
                fallas++;
                Pintar("rojo", "Chatoteca: no responde");
                // Corrigió su falla: que el próximo desperfecto empiece de cero.
                if ((DateTime.Now - ultimoReinicio).TotalMinutes > 30) reinicios = 0;
                // Pausa creciente: 3 intentos seguidos, luego 2 min de pausa, y 10 min si sigue.
                int pausa = reinicios > 5 ? 600 : reinicios > 2 ? 120 : 0;
                // Once the pause has passed, a dead or untracked engine restarts on the first
                // failed check. A live one waiting to answer needs 3 failures in a row, about 45 s
                // at 15-second ticks.
                if ((DateTime.Now - ultimoReinicio).TotalSeconds >= pausa &&
                    (!vivo || fallas >= 3)) {
                    Reiniciar(vivo ? "no respondía" : "se había cerrado");
                }
            }
        }
        } finally { ocupado = false; }
    }

    private void MirarCopia() {
        // Cuando empieza a bajar la copia de WhatsApp, la ventana de la copia se muestra sola.
        string dice = null;
        // The 1.5-second limit keeps each poll shorter than the 2-second timer interval.
        try { dice = Pedir(VentanaCopia.URL, "GET", 1500); } catch {}
        bool bajando = dice != null && dice.Contains("\"activa\": true");
        if (bajando) {
            textoCopia = "Chatoteca: copiando tu WhatsApp " + Campo(dice, "porcentaje");
            // Repaints only while green, so yellow and red states keep their own text. Revisar
            // picks up textoCopia on its next green paint.
            if (color == "verde") Pintar("verde", textoCopia);
            // copiaVista opens the copy window once per copy and is cleared when the copy ends, so
            // the next copy opens it again.
            if (!copiaVista) { copiaVista = true; VentanaCopia.Mostrar(false); }
        } else if (textoCopia.Length > 0) {
            textoCopia = "";
            copiaVista = false;
            if (color == "verde") Pintar("verde", "Chatoteca: funcionando");
        }
    }

    // ----- pedir al motor -----

    private bool Responde() {
        try { return Pedir(ESTADO, "GET", 3000) != null; } catch { return false; }
    }

    /// <summary>
    /// Returns the body of a 2xx reply. Any other status, a timeout or a refused connection throws
    /// WebException, which callers treat as "no answer".
    /// </summary>
    private static string Pedir(string url, string verbo, int espera) {
        HttpWebRequest pedido = (HttpWebRequest)WebRequest.Create(url);
        // Proxy is null so loopback requests skip any system proxy. The timeout is in
        // milliseconds.
        pedido.Method = verbo; pedido.Timeout = espera; pedido.Proxy = null;
        pedido.Headers["X-Chatoteca"] = "bandeja";
        // An empty POST needs an explicit zero length to be sent without a body.
        if (verbo == "POST") pedido.ContentLength = 0;
        using (HttpWebResponse respuesta = (HttpWebResponse)pedido.GetResponse())
        using (StreamReader lector = new StreamReader(respuesta.GetResponseStream()))
            return lector.ReadToEnd();
    }

    // Para las ventanas que hablan con el motor.
    // Devuelve lo que respondió y el número con el que respondió (400, 502…),
    // para que la ventana muestre el mensaje del motor también cuando responde con error.
    public static string PedirJson(string url, string json, out int codigo) {
        HttpWebRequest p = (HttpWebRequest)WebRequest.Create(url);
        p.Method = json == null ? "GET" : "POST";
        p.Timeout = 8000; p.Proxy = null;
        p.Headers["X-Chatoteca"] = "bandeja";
        if (json != null) {
            p.ContentType = "application/json; charset=utf-8";
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            p.ContentLength = bytes.Length;
            using (Stream s = p.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse r;
        try { r = (HttpWebResponse)p.GetResponse(); }
        catch (WebException x) { r = x.Response as HttpWebResponse; if (r == null) throw; }
        using (r) using (StreamReader q = new StreamReader(r.GetResponseStream())) {
            codigo = (int)r.StatusCode;
            return q.ReadToEnd();
        }
    }

    // Armar el JSON «a mano»: escapa las comillas, la \ y los caracteres de control.
    public static string Comillas(string t) {
        StringBuilder o = new StringBuilder("\"");
        foreach (char c in t) {
            if (c == '"' || c == '\\') { o.Append('\\').Append(c); }
            else if (c < 32) { o.Append("\\u").Append(((int)c).ToString("x4")); }
            else { o.Append(c); }
        }
        return o.Append('"').ToString();
    }

    public static string Campo(string json, string nombre) {
        // Matches only string values, "name": "value", and stops at the first quote inside the
        // value. The name goes into the pattern unescaped, and the first match wins.
        Match m = Regex.Match(json, "\"" + nombre + "\":\\s*\"([^\"]*)\"");
        return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
    }

    // ----- el ícono y el globo -----

    private void Pintar(string nuevo, string texto) {
        lineaEstado.Text = texto.Replace("Chatoteca: ", "Estado: ");
        // NotifyIcon.Text rejects more than 63 characters on .NET Framework, so longer text is
        // cut.
        icono.Text = texto.Length > 63 ? texto.Substring(0, 63) : texto;
        // Text is always refreshed, but the icon is swapped only when the color changes.
        if (nuevo == color) return;
        color = nuevo;
        icono.Icon = nuevo == "verde" ? verde : nuevo == "amarillo" ? amarillo : rojo;
    }

    private void Globo() {
        string titulo = color == "verde" ? "Chatoteca está funcionando"
                      : color == "amarillo" ? "Chatoteca" : "Chatoteca no responde";
        string msg = color == "verde" ? "Abre el app en tu celular para ver tus chats."
                   : color == "rojo" ? "Se está reiniciando sola. Si sigue en rojo, toca Reiniciar en este menú."
                   : icono.Text.Replace("Chatoteca: ", "");
        icono.ShowBalloonTip(8000, titulo, msg, color == "rojo" ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }

    // Se dibuja la imagen al tamaño de ícono pequeño del sistema, encogiéndola con calidad.
    private static Icon Dibujo(string recurso) {
        Image png;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(recurso))
            png = s != null ? new Bitmap(s) : SystemIcons.Application.ToBitmap();
        // Draws at the system small-icon size, never below 16 px, into a 32-bit ARGB bitmap so
        // transparency survives.
        int lado = Math.Max(16, SystemInformation.SmallIconSize.Width);
        Bitmap lienzo = new Bitmap(lado, lado, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(lienzo)) {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(png, new Rectangle(0, 0, lado, lado));
        }
        return Icon.FromHandle(lienzo.GetHicon());
    }

    private static void Abrir(string url) {
        // Shell execute opens the URL in the default browser. Failures are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch {}
    }

    // Un rastro pequeño de lo que hace la bandejita, aparte del de Chatoteca.
    private void Anotar(string texto) {
        try {
            // Recreates the folder on every write, in case it was removed. Any failure is
            // swallowed so logging cannot stop the tray.
            Directory.CreateDirectory(archivo);
            File.AppendAllText(Path.Combine(archivo, "icono.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto + Environment.NewLine);
        } catch {}
    }

    private void Salir() {
        DialogResult s = MessageBox.Show(
            "Si sales, tu celular no podrá ver tus chats hasta que vuelvas a abrir Chatoteca (se abre sola al prender la PC).\n\n¿Salir de Chatoteca?",
            "Chatoteca", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (s != DialogResult.Yes) return;
        Anotar("Salir");
        // The health timer is stopped first so Revisar cannot restart the engine after Detener
        // stops it.
        reloj.Stop();
        Detener();
        icono.Visible = false;
        // Ends Application.Run, after which Main leaves its using block and releases the mutex.
        ExitThread();
    }
}
