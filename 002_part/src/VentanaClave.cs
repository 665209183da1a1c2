/*
 * A dialog opened from the tray menu reads or stores the backup key through the engine's
 * /local/clave endpoint. Both buttons send the same POST with the password and a key field. An
 * empty key asks for the stored one, a filled one stores it, and a successful reply carries the
 * key back, shown in groups of four. The static field abierta keeps at most one window open, and
 * every message goes to one status label, colored for error or success.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

/// <summary>«Mi clave de WhatsApp…» del menú de la bandejita. Pide o guarda la clave
/// a través del motor (/local/clave) y muestra lo que contesta.</summary>
internal class VentanaClave : Form {
    private const string URL = "http://127.0.0.1:8765/local/clave";
    private readonly TextBox contrasena = new TextBox { UseSystemPasswordChar = true, Width = 300 };
    private readonly TextBox clave = new TextBox { Multiline = true, Width = 470, Height = 92,
                                                   Font = new Font("Consolas", 13f),
                                                   ScrollBars = ScrollBars.None };
    private readonly Label aviso = new Label { AutoSize = false, Width = 470, Height = 40,
                                               ForeColor = Color.FromArgb(6, 69, 76) };
    private readonly Button copiar = new Button { Text = "Copiar", AutoSize = true, Enabled = false };
    /// <summary>
    /// A closed window is disposed, so the IsDisposed check in Mostrar replaces it with a new one.
    /// </summary>
    private static VentanaClave abierta;

    public static void Mostrar() {
        if (abierta != null && !abierta.IsDisposed) { abierta.Activate(); return; }
        abierta = new VentanaClave();
        abierta.Show();
    }

    private VentanaClave() {
        Text = "Chatoteca: mi clave de WhatsApp";
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(243, 248, 246);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(18);
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch {}

        FlowLayoutPanel caja = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown,
                                                     AutoSize = true, WrapContents = false };
        caja.Controls.Add(new Label { AutoSize = false, Width = 470, Height = 78,
            Text = "Tu clave de 64 dígitos es la llave de tu copia de WhatsApp: con ella tus mensajes, fotos, videos y audios son tuyos. Chatoteca la guarda aquí, en tu computadora (nunca en internet), y en el app de tu celular." });
        caja.Controls.Add(new Label { AutoSize = true,
            Text = "Tu contraseña de Chatoteca:", Font = new Font(Font, FontStyle.Bold) });
        caja.Controls.Add(contrasena);
        caja.Controls.Add(new Label { AutoSize = false, Width = 470, Height = 44,
            Text = "Para guardarla: pégala o escríbela aquí y toca «Guardar». Para verla: deja el cuadro vacío y toca «Ver mi clave».", Margin = new Padding(3, 12, 3, 3) });
        caja.Controls.Add(clave);
        FlowLayoutPanel filaBotones = new FlowLayoutPanel { AutoSize = true,
                                                            Margin = new Padding(0, 6, 0, 0) };
        Button ver = new Button { Text = "Ver mi clave", AutoSize = true };
        Button guardar = new Button { Text = "Guardar", AutoSize = true };
        ver.Click += delegate { Enviar(""); };
        guardar.Click += delegate {
            // Trim only tests for emptiness; the untrimmed text is what gets sent.
            if (clave.Text.Trim().Length == 0) { Decir("Primero pega tu clave en el cuadro.", true); return; }
            Enviar(clave.Text);
        };
        copiar.Click += delegate {
            // Removes the spaces and line breaks Agrupar added so the clipboard gets the key as
            // one run. A busy clipboard lands in the catch.
            try { Clipboard.SetText(clave.Text.Replace(" ", "").Replace("\r", "").Replace("\n", ""));
                  Decir("Copiada. Pégala donde la quieras guardar.", false); }
            catch { Decir("No se pudo copiar. Selecciónala y usa Ctrl+C.", true); }
        };
        filaBotones.Controls.AddRange(new Control[] { ver, guardar, copiar });
        caja.Controls.Add(filaBotones);
        caja.Controls.Add(aviso);
        caja.Controls.Add(new Label { AutoSize = false, Width = 470, Height = 44, ForeColor = Color.DimGray,
            Text = "Te recomendamos guardarla también en otro lugar (en papel o en tu correo), por si un día se dañan la computadora y el celular al mismo tiempo." });
        Controls.Add(caja);
        // Pressing Enter runs the "Ver mi clave" action.
        AcceptButton = ver;
    }

    // Con texto = hay una clave nueva, se manda. Sin texto = se pide la que ya está guardada.
    private void Enviar(string nueva) {
        // The password is required for both viewing and saving.
        if (contrasena.Text.Length == 0) {
            Decir("Escribe tu contraseña de Chatoteca.", true);
            contrasena.Focus();
            return;
        }
        Cursor = Cursors.WaitCursor;
        try {
            int codigo;
            // Comillas escapes both values, so quotes or backslashes in the password cannot break
            // the JSON.
            string dice = Bandeja.PedirJson(URL,
                "{\"contrasena\": " + Bandeja.Comillas(contrasena.Text) + ", \"clave\": " + Bandeja.Comillas(nueva) + "}",
                out codigo);
            // Shows the engine's error field. If the field is absent, Campo gives "" and the label
            // goes blank.
            if (codigo != 200) { Decir(Bandeja.Campo(dice, "error"), true); return; }
            string traida = Bandeja.Campo(dice, "clave");
            if (traida.Length == 0) {
                Decir("Todavía no hay una clave guardada. Pégala en el cuadro y toca «Guardar».", true);
                return;
            }
            clave.Text = Agrupar(traida);
            copiar.Enabled = true;
            Decir(nueva.Length > 0 ? "Listo: tu clave quedó guardada en esta computadora."
                                   : "Esta es tu clave.", false);
        } catch {
            Decir("Chatoteca no responde en esta PC. Espera un momento a que el ícono esté verde y vuelve a probar.", true);
        } finally { Cursor = Cursors.Default; }
    }

    // La clave viene de corrido, sin un solo espacio ni salto: se parte en cuartetos y se
    // acomoda a 16 por renglón.
    private static string Agrupar(string k) {
        StringBuilder o = new StringBuilder();
        // Example: 64 characters give 16 groups of four, with a line break before groups starting
        // at 16, 32 and 48, so four lines of four groups. A length not divisible by 4 leaves a
        // shorter last group, and an empty key gives "".
        for (int i = 0; i < k.Length; i += 4) {
            if (i > 0) o.Append(i % 16 == 0 ? "\r\n" : " ");
            o.Append(k.Substring(i, Math.Min(4, k.Length - i)));
        }
        return o.ToString();
    }

    private void Decir(string t, bool malo) {
        aviso.Text = t;
        // The second argument picks the color: orange-brown for an error, green for success.
        aviso.ForeColor = malo ? Color.FromArgb(180, 77, 18) : Color.FromArgb(30, 107, 58);
    }
}
