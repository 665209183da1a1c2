/*
 * Shows where the chat library is stored and asks the local service at the mover address to move
 * it to a folder the user picks. Mostrar keeps one window at a time. Its constructor builds the
 * layout, reads the status once, and starts a one-second timer whose ticks call Leer. Leer and
 * Elegir both hand the service's reply to Pintar, which fills the folder label, the bar and the
 * button, and stores in moviendo whether a move is running so that closing can ask first. Decir
 * writes every message in one of two colors, chosen by its flag.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// ---------------------------------------------------------------------------
//  La ventana para mover la biblioteca a otro disco o carpeta. El motor vive
//  en el cerebro local (http://127.0.0.1:8765/local/mover): aquí solo se pinta
//  el estado, como en VentanaCopia, y se le pide mover a la carpeta elegida.
// ---------------------------------------------------------------------------
internal class VentanaMover : Form
{
    private const string URL = "http://127.0.0.1:8765/local/mover";
    /// <summary>
    /// Holds the single open window. Mostrar reuses it until it has been disposed after closing,
    /// and then builds a new one.
    /// </summary>
    private static VentanaMover abierta;

    private readonly Label donde;    // la carpeta de ahora
    private readonly Label aviso;    // lo que está pasando
    private readonly ProgressBar barra;
    private readonly Button elegir;
    private readonly Timer reloj;
    /// <summary>
    /// Mirrors the service's activa flag as Pintar last read it. The closing handler asks for
    /// confirmation only while it is true.
    /// </summary>
    private bool moviendo;

    public static void Mostrar()
    {
        // A second call while the window is alive only brings it forward, so two windows never
        // poll the service at once.
        if (abierta != null && !abierta.IsDisposed) { abierta.Activate(); return; }
        abierta = new VentanaMover();
        abierta.Show();
    }

    private VentanaMover()
    {
        Text = "Chatoteca: mover mi biblioteca";
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(243, 248, 246);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(18);
        // The icon is taken from the running executable. Any failure keeps the default form icon
        // instead of stopping the window.
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
        catch { }

        donde = new Label { AutoSize = false, Width = 470, Height = 44,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 58, 95) };
        aviso = new Label { AutoSize = false, Width = 470, Height = 60 };
        barra = new ProgressBar { Width = 470, Height = 18, Visible = false };

        var pasos = new Label {
            AutoSize = false, Width = 470, Height = 64,
            Text = "1. Toca «Elegir otra carpeta…» y elige el disco o la carpeta "
                 + "nueva (Chatoteca crea adentro su carpeta «Chatoteca»).\n"
                 + "2. Confirma. Chatoteca copia todo, revisa que esté igual y "
                 + "recién entonces borra lo de antes."
        };

        elegir = new Button { Text = "Elegir otra carpeta…", AutoSize = true };
        elegir.Click += delegate { Elegir(); };

        var lado = new Label {
            AutoSize = false, Width = 470, Height = 40,
            ForeColor = Color.DimGray,
            Text = "¿Un disco duro externo? Conéctalo a la computadora y usa el "
                 + "app del celular: Ajustes → Dónde se guarda tu biblioteca."
        };

        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                                          AutoSize = true, WrapContents = false };
        panel.Controls.Add(new Label { AutoSize = true, Text = "Tu biblioteca está en:" });
        panel.Controls.Add(donde);
        panel.Controls.Add(pasos);
        panel.Controls.Add(elegir);
        panel.Controls.Add(barra);
        panel.Controls.Add(aviso);
        panel.Controls.Add(lado);
        Controls.Add(panel);

        reloj = new Timer { Interval = 1000 };
        reloj.Tick += delegate { Leer(); };
        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            // Answering No cancels the close. Answering Yes, or closing while nothing is moving,
            // lets the window close without sending anything to the service.
            if (moviendo && MessageBox.Show(this,
                "Se está moviendo tu biblioteca. Puedes cerrar esta ventana: "
                + "sigue sola. ¿Cerrarla?", "Chatoteca",
                MessageBoxButtons.YesNo) == DialogResult.No)
            { e.Cancel = true; }
        };
        FormClosed += delegate { reloj.Stop(); };

        // Reading once before the timer starts fills the labels right away, instead of after the
        // first second.
        Leer();
        reloj.Start();
    }

    /// <summary>Pregunta dónde y, si acepta, le pide al cerebro mover.</summary>
    private void Elegir()
    {
        using (var pedirCarpeta = new FolderBrowserDialog {
            Description = "Elige el disco o la carpeta donde quieres tu biblioteca." })
        {
            if (pedirCarpeta.ShowDialog(this) != DialogResult.OK) return;
            // This path appears only in the confirmation text. The request body carries the folder
            // the user picked, and the steps label says the service creates its Chatoteca folder
            // inside it.
            string dondeIria = System.IO.Path.Combine(
                pedirCarpeta.SelectedPath, "Chatoteca");
            if (MessageBox.Show(this, "¿Mover tu biblioteca a\n" + dondeIria + " ?\n\nNo apagues la computadora mientras se mueve.",
                    "Chatoteca", MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                != DialogResult.OK) return;

            try
            {
                int status;
                // Sending a body here starts the move, while Leer passes null to ask only for
                // status. A non-200 reply shows the reply's error field as a warning and leaves
                // the rest as it was.
                string resp = Bandeja.PedirJson(URL,
                    "{\"destino\": " + Bandeja.Comillas(pedirCarpeta.SelectedPath) + "}",
                    out status);
                if (status != 200) { Decir(Bandeja.Campo(resp, "error"), true); return; }
                Pintar(resp);
            }
            catch
            {
                // Any exception from the request ends up as this same message, not just a refused
                // connection.
                Decir("Chatoteca no responde en esta PC. Espera a que el ícono "
                    + "esté verde y vuelve a probar.", true);
            }
        }
    }

    private void Leer()
    {
        try
        {
            int status;
            string resp = Bandeja.PedirJson(URL, null, out status);
            if (status == 200) Pintar(resp);
            else Decir(Bandeja.Campo(resp, "error"), true);
        }
        catch
        {
            Decir("Chatoteca no responde en esta PC. Espera a que el ícono "
                + "esté verde.", true);
        }
    }

    private void Pintar(string r)
    {
        donde.Text = Bandeja.Campo(r, "carpeta");
        bool activa = r.Contains("\"activa\": true");
        // When a field is missing, the group value is empty, TryParse fails and the count stays 0.
        // The pattern needs exactly one space after the colon, like the activa check above.
        // Example: "hechos": 40 and "total": 120 show the bar at 40 of 120.
        int hechos; int.TryParse(Regex.Match(r, "\"hechos\": (\\d+)").Groups[1].Value, out hechos);
        int total;  int.TryParse(Regex.Match(r, "\"total\": (\\d+)").Groups[1].Value, out total);

        moviendo = activa;
        elegir.Enabled = !activa;
        barra.Visible = activa;
        // Maximum is set before Value, and Math.Min keeps Value inside it, because ProgressBar
        // throws when Value exceeds Maximum. With total 0 the bar keeps its previous range and
        // position.
        if (activa && total > 0) { barra.Maximum = total; barra.Value = Math.Min(hechos, total); }

        string msg = Bandeja.Campo(r, "mensaje");
        if (activa)
        {
            Decir(msg + "  (" + hechos + " de " + total + " archivos)", false);
            return;
        }
        // Once idle, a message starting with "No " is shown as a warning and any other message in
        // green. An empty message clears the notice.
        if (msg.Length > 0) Decir(msg, msg.StartsWith("No "));
        else Decir("", false);
    }

    private void Decir(string t, bool malo)
    {
        aviso.Text = t;
        aviso.ForeColor = malo ? Color.FromArgb(180, 77, 18)
                               : Color.FromArgb(30, 107, 58);
    }
}
