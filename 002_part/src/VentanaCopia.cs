/*
 * Shows the live progress of copying the phone's WhatsApp to this computer, in a small window
 * placed at the bottom-right corner of the primary screen's working area. Mostrar keeps one window
 * and brings it forward only when the user asked for it. Otherwise ShowWithoutActivation keeps the
 * window from taking focus. A one-second timer calls Leer, which asks the local service for
 * progress and picks one of four screens: service not responding, no copy, copy running, or copy
 * finished. The two waiting screens go through Pintar, which hides the numbers. The other two fill
 * the numbers from the reply's fields.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// ---------------------------------------------------------------------------
//  La ventana de la copia: una pantalla chica abajo a la derecha, sin jerga.
//  El motor vive en el cerebro local (http://127.0.0.1:8765/local/avance);
//  aquí solo se pinta.
// ---------------------------------------------------------------------------
internal class VentanaCopia : Form
{
    public const string URL = "http://127.0.0.1:8765/local/avance";
    /// <summary>
    /// Holds the single open window. A new one is built only after the previous one has been
    /// disposed.
    /// </summary>
    private static VentanaCopia abierta;

    // Los colores de Chatoteca.
    private static readonly Color Tinta = Color.FromArgb(31, 58, 95);
    private static readonly Color Verde = Color.FromArgb(30, 107, 58);
    private static readonly Color Cobre = Color.FromArgb(200, 98, 42);
    private static readonly Color Gris  = Color.DimGray;

    private readonly Label titulo;
    private readonly Label porcentaje; // el número grande
    private readonly Label linea;
    private readonly ProgressBar barra;
    private readonly Label ya;        // lo que ya está en la computadora
    private readonly Label falta;     // lo que falta
    private readonly Label tiempo;    // la fase o el reloj
    private readonly Label detalle;
    private readonly Label nota;      // «puedes cerrar esto»
    private readonly Timer reloj;

    // Si el usuario la pidió, aparece al frente; si solo nació sola, nunca roba
    // el foco de lo que estaba escribiendo.
    private readonly bool activar;

    /// <summary>
    /// The flag matters in two places: on first creation it decides whether the window takes focus,
    /// and when the window already exists it decides whether to activate it.
    /// </summary>
    public static void Mostrar(bool pedidaPorElUsuario)
    {
        if (abierta != null && !abierta.IsDisposed)
        {
            if (pedidaPorElUsuario) abierta.Activate();
            return;
        }
        abierta = new VentanaCopia(pedidaPorElUsuario);
        abierta.Show();
    }

    /// <summary>
    /// Windows Forms reads this when the form is shown. For a window that opened by itself, activar
    /// is false, this returns true, and the window appears without taking focus from the user's
    /// typing.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return !activar; } }

    private VentanaCopia(bool activar)
    {
        this.activar = activar;
        Text = "Chatoteca: copia de tu WhatsApp";
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        // Nace en la esquina de abajo a la derecha, a ras de la barra de tareas.
        StartPosition = FormStartPosition.Manual;
        // The area is read once here and captured by the Load handler below. A later change of
        // screen or taskbar does not move the window.
        Rectangle area = Screen.PrimaryScreen.WorkingArea;   // sin la barra de tareas
        BackColor = Color.FromArgb(243, 248, 246);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(18);
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
        catch { }

        titulo = new Label
        {
            AutoSize = false, Width = 470, Height = 30,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            ForeColor = Tinta
        };
        porcentaje = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 30f, FontStyle.Bold), ForeColor = Tinta
        };
        linea = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Tinta,
            Padding = new Padding(0, 22, 0, 0)   // se sienta en la línea del número
        };
        // A range of 0 to 1000 lets the service's per-mille pormil value go straight into Value.
        // For example, 437 fills 43.7% of the bar.
        barra = new ProgressBar { Width = 470, Height = 16, Maximum = 1000 };
        ya = new Label
        {
            AutoSize = false, Width = 235, Height = 50,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Verde
        };
        falta = new Label
        {
            AutoSize = false, Width = 235, Height = 50,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Cobre,
            TextAlign = ContentAlignment.TopRight
        };
        tiempo = new Label
        {
            AutoSize = true, MaximumSize = new Size(470, 0),
            Margin = new Padding(3, 6, 3, 6),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Tinta
        };
        detalle = new Label
        {
            AutoSize = false, Width = 470, Height = 22, ForeColor = Gris
        };
        nota = new Label
        {
            AutoSize = false, Width = 470, Height = 40, ForeColor = Gris,
            Text = "Puedes cerrar esta ventana: la copia sigue sola. La vuelves a abrir "
                 + "desde el ícono de Chatoteca junto al reloj."
        };

        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                                          AutoSize = true, WrapContents = false };
        // El número y su línea van en una fila aparte: el número manda, la línea explica.
        panel.Controls.Add(titulo);
        var fila = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight,
                                         AutoSize = true, WrapContents = false,
                                         Margin = new Padding(0) };
        fila.Controls.Add(porcentaje);
        fila.Controls.Add(linea);
        panel.Controls.Add(fila);
        panel.Controls.Add(barra);
        var columnas = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight,
                                             AutoSize = true, WrapContents = false,
                                             Margin = new Padding(0, 6, 0, 0) };
        columnas.Controls.Add(ya);
        columnas.Controls.Add(falta);
        panel.Controls.Add(columnas);
        panel.Controls.Add(tiempo);
        panel.Controls.Add(detalle);
        panel.Controls.Add(nota);
        Controls.Add(panel);

        reloj = new Timer { Interval = 1000 };
        reloj.Tick += delegate { Leer(); };
        FormClosed += delegate { reloj.Stop(); };

        // Y recién con su tamaño definitivo, a la esquina de abajo a la derecha y
        // a ras de la barra de tareas, como nace una notificación.
        Load += delegate
        {
            // The size is final only after AutoSize has laid out the panels, which is why this
            // runs on Load. With a window 520 pixels wide and an area ending at x 1920, the left
            // edge lands at 1920 − 520 − 16 = 1384.
            Location = new Point(area.Right  - Width  - 16,
                                 area.Bottom - Height - 16);
        };

        // Reading once before the timer starts shows the state at once, instead of a blank window
        // for the first second.
        Leer();
        reloj.Start();
    }

    private void Leer()
    {
        string texto; int status;
        try
        {
            texto = Bandeja.PedirJson(URL, null, out status);
            // An exception and a non-200 status both end up as a null texto, so both show the same
            // not-responding screen.
            if (status != 200) texto = null;
        }
        catch { texto = null; }

        if (texto == null) { Pintar(false, "Chatoteca no responde en esta PC",
                                    "Espera a que el ícono esté verde.", Cobre); return; }

        // El cerebro describe los dos momentos: la copia y el instante después de
        // la copia.
        bool activa = texto.Contains("\"activa\": true");
        // hay says whether there is any copy to show, running or finished, and activa says whether
        // it is still running. Like the pormil regex, these checks expect exactly one space after
        // the colon.
        bool hay    = texto.Contains("\"hay\": true");

        if (!hay)
        {
            Pintar(false, "No hay ninguna copia en curso",
                   "Empieza una desde el app del celular: Ajustes → Copiar tu WhatsApp. "
                 + "Aquí la verás en vivo.", Gris);
            return;
        }

        // A missing or unparsable pormil leaves 0. The clamp below keeps out-of-range values from
        // making ProgressBar throw.
        int pormil; int.TryParse(Regex.Match(texto, "\"pormil\": (\\d+)").Groups[1].Value, out pormil);

        porcentaje.Text = Bandeja.Campo(texto, "porcentaje");
        linea.Text      = Bandeja.Campo(texto, "linea");
        barra.Value     = Math.Max(0, Math.Min(1000, pormil));
        ya.Text         = "Ya en tu computadora\n" + Bandeja.Campo(texto, "ya");
        falta.Text      = "Falta\n" + Bandeja.Campo(texto, "falta");
        detalle.Text    = Bandeja.Campo(texto, "detalle");

        string avance;
        if (activa)
        {
            titulo.Text = Bandeja.Campo(texto, "titulo");
            avance = Bandeja.Campo(texto, "fase");
            // Mientras copia, el reloj muestra el tiempo; en otra fase, la fase.
            tiempo.Text = avance.StartsWith("Copiando") ? Bandeja.Campo(texto, "tiempo") : avance;
            // The timer line turns copper when the service reports sin_noticias or the phase
            // starts with "Se cortó". Otherwise it stays in the ink color.
            tiempo.ForeColor = texto.Contains("\"sin_noticias\": true")
                               || avance.StartsWith("Se cortó") ? Cobre : Tinta;
        }
        else
        {
            // Ya no corre, pero sigue a la vista hasta que la cierres, con lo que
            // quedó de la copia que terminó.
            avance = Bandeja.Campo(texto, "terminado");
            // Only a terminado text starting with "Listo" counts as success. Any other text,
            // including an empty one, shows the stopped title in copper.
            bool listo = avance.StartsWith("Listo");
            titulo.Text = listo ? "¡Listo! Tu WhatsApp ya está en tu computadora"
                                : "La copia se detuvo";
            tiempo.Text = avance;
            tiempo.ForeColor = listo ? Verde : Cobre;
        }

        // Los números solo valen mientras hay una copia con cifras.
        bool conNumeros = Bandeja.Campo(texto, "linea").Length > 0;
        foreach (Control c in new Control[] { porcentaje, linea, barra, ya, falta, detalle })
            c.Visible = conNumeros;
        // The note saying the window can be closed appears only while the copy runs. A finished
        // copy stays on screen without it.
        nota.Visible = activa;
    }

    /// <summary>Una pantalla de espera, con o sin los números de la copia.</summary>
    private void Pintar(bool conNumeros, string t, string texto, Color color)
    {
        // Both calls in Leer pass conNumeros false, so these screens hide every number control and
        // the note. Only the title and the timer line remain, in the given color.
        titulo.Text = t;
        tiempo.Text = texto;
        tiempo.ForeColor = color;
        foreach (Control c in new Control[] { porcentaje, linea, barra, ya, falta, detalle })
            c.Visible = conNumeros;
        nota.Visible = false;
    }
}
