/*
 * Tests the tray's small JSON helpers and its three windows, for the copy, the key and moving the
 * library, by opening each with its static Mostrar, finding it in the static field abierta and
 * reaching its private controls by reflection. Buttons are clicked with PerformClick and private
 * methods such as Leer and Pintar are called directly. Most tests open a real tray first so the
 * windows have an engine to talk to; the copy window is shown before that to see its text when
 * nothing answers, and Pintar is fed status JSON by hand with no engine at all.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class PruebasVentanas : ConBandeja {
    /// <summary>
    /// Sixty-four digits, the length the key window demands; the expected display groups them as 16
    /// blocks of four.
    /// </summary>
    private const string Clave = "0123456789012345678901234567890123456789012345678901234567890123";

    [Fact]
    public void CampoYComillasLeenYArmanElJson() {
        Assert.Equal("\"di \\\"hola\\\" a C:\\\\x\\u000a\"", Bandeja.Comillas("di \"hola\" a C:\\x\n"));
        string json = "{\"n\": 12, \"t\": \"canci\\u00f3n\", \"t\": \"otra\"}";
        Assert.Equal("canción", Bandeja.Campo(json, "t"));
        Assert.Equal("", Bandeja.Campo(json, "n"));
        Assert.Equal("", Bandeja.Campo(json, "falta"));
    }

    [Fact]
    public void LaVentanaDeLaCopiaDiceSiNoHayMotorOCopia() {
        // Shown before Abrir, while no engine runs, so the title reports that nothing answers.
        VentanaCopia.Mostrar(true);
        VentanaCopia ventana = Ayuda.Ver<VentanaCopia>(typeof(VentanaCopia), "abierta");
        Label titulo = (Label)Ayuda.Ver(ventana, "titulo");
        Assert.Equal("Chatoteca no responde en esta PC", titulo.Text);
        Abrir("{}");
        // Leer is called directly to refresh once the engine is up.
        Ayuda.Llamar(ventana, "Leer");
        Assert.Equal("No hay ninguna copia en curso", titulo.Text);
        Assert.False(((Label)Ayuda.Ver(ventana, "porcentaje")).Visible);
    }

    [Fact]
    public void LaClaveSeGuardaYSeVeEnCuartetos() {
        // The password secreta reaches the engine through ajustes.json; the window's password box
        // has to match it.
        Abrir("{\"contrasena\": \"secreta\"}");
        VentanaClave.Mostrar();
        VentanaClave ventana = Ayuda.Ver<VentanaClave>(typeof(VentanaClave), "abierta");
        ((TextBox)Ayuda.Ver(ventana, "contrasena")).Text = "secreta";
        TextBox clave = (TextBox)Ayuda.Ver(ventana, "clave");
        // The 64 digits are pasted split over two lines, and Guardar still accepts them.
        clave.Text = Clave.Substring(0, 32) + "\r\n" + Clave.Substring(32);
        Ayuda.Boton(ventana, "Guardar").PerformClick();
        Label aviso = (Label)Ayuda.Ver(ventana, "aviso");
        Assert.Equal("Listo: tu clave quedó guardada en esta computadora.", aviso.Text);
        // Clearing the box before Ver mi clave shows the text comes back from the stored key: four
        // lines of four groups of four digits.
        clave.Text = "";
        Ayuda.Boton(ventana, "Ver mi clave").PerformClick();
        Assert.Equal("Esta es tu clave.", aviso.Text);
        Assert.Equal("0123 4567 8901 2345\r\n6789 0123 4567 8901\r\n" +
                     "2345 6789 0123 4567\r\n8901 2345 6789 0123", clave.Text);
    }

    [Fact]
    public void LaVentanaDeLaClaveAvisaLoQueFalta() {
        Abrir("{\"contrasena\": \"secreta\"}");
        VentanaClave.Mostrar();
        VentanaClave ventana = Ayuda.Ver<VentanaClave>(typeof(VentanaClave), "abierta");
        Label aviso = (Label)Ayuda.Ver(ventana, "aviso");
        TextBox contrasena = (TextBox)Ayuda.Ver(ventana, "contrasena");
        TextBox clave = (TextBox)Ayuda.Ver(ventana, "clave");
        Button guardar = Ayuda.Boton(ventana, "Guardar"), ver = Ayuda.Boton(ventana, "Ver mi clave");
        // Spaces and a line break alone count as no key.
        clave.Text = " \r\n ";
        guardar.PerformClick();
        Assert.Equal("Primero pega tu clave en el cuadro.", aviso.Text);
        // Traced in order: no password, then a right password with no key stored, then a key of 4
        // digits, then a wrong password.
        ver.PerformClick();
        Assert.Equal("Escribe tu contraseña de Chatoteca.", aviso.Text);
        contrasena.Text = "secreta";
        ver.PerformClick();
        Assert.StartsWith("Todavía no hay una clave guardada.", aviso.Text);
        clave.Text = "1234";
        guardar.PerformClick();
        Assert.Equal("La clave debe tener 64 dígitos (solo números).", aviso.Text);
        contrasena.Text = "otra";
        ver.PerformClick();
        Assert.Equal("La contraseña no es correcta.", aviso.Text);
        // Errors are drawn in 180, 77, 18, the same colour a failed move gets.
        Assert.Equal(Color.FromArgb(180, 77, 18), aviso.ForeColor);
    }

    [Fact]
    public void MueveLaBibliotecaALaCarpetaElegida() {
        Abrir("{}");
        string antes = Path.Combine(Ayuda.Datos, "biblioteca");
        Directory.CreateDirectory(Path.Combine(antes, "chats"));
        File.WriteAllText(Path.Combine(antes, "chats", "mama.txt"), "hola");
        // ocupado already holds a Chatoteca folder with a file, so it must be refused; disco is
        // empty and receives the move.
        string ocupado = Ayuda.Carpeta("ocupado"), disco = Ayuda.Carpeta("disco");
        Directory.CreateDirectory(Path.Combine(ocupado, "Chatoteca"));
        File.WriteAllText(Path.Combine(ocupado, "Chatoteca", "otro.txt"), "");
        VentanaMover.Mostrar();
        VentanaMover ventana = Ayuda.Ver<VentanaMover>(typeof(VentanaMover), "abierta");
        Label donde = (Label)Ayuda.Ver(ventana, "donde"), aviso = (Label)Ayuda.Ver(ventana, "aviso");
        Assert.Equal(antes, donde.Text);
        Button elegir = (Button)Ayuda.Ver(ventana, "elegir");

        // The path answers the folder dialog and OK answers the next modal dialog after it.
        Ayuda.Contestar(ocupado, DialogResult.OK);
        elegir.PerformClick();
        Assert.StartsWith("Ya hay una carpeta «Chatoteca» con archivos", aviso.Text);

        Ayuda.Contestar(disco, DialogResult.OK);
        elegir.PerformClick();
        string nueva = Path.Combine(disco, "Chatoteca");
        // The move ends asynchronously: the label shows the new path and the button is enabled
        // again only when it finishes.
        Assert.True(Ayuda.Esperar(() => donde.Text == nueva && elegir.Enabled));
        Assert.Equal("Listo: tu biblioteca ahora está en " + nueva, aviso.Text);
        Assert.Equal("hola", File.ReadAllText(Path.Combine(nueva, "chats", "mama.txt")));
        // The old library folder must be gone after the move.
        Assert.False(Directory.Exists(antes));
    }

    [Fact]
    public void LaVentanaDeMoverMuestraElAvanceYLosAvisos() {
        VentanaMover.Mostrar();
        VentanaMover ventana = Ayuda.Ver<VentanaMover>(typeof(VentanaMover), "abierta");
        Label aviso = (Label)Ayuda.Ver(ventana, "aviso");
        ProgressBar barra = (ProgressBar)Ayuda.Ver(ventana, "barra");
        // While activa is true, the notice appends hechos of total, the bar takes total as maximum
        // and hechos as value, and the choose button is disabled.
        Ayuda.Llamar(ventana, "Pintar", "{\"carpeta\": \"/a\", \"activa\": true, \"hechos\": 40, \"total\": 120, \"mensaje\": \"Moviendo\"}");
        Assert.Equal("Moviendo  (40 de 120 archivos)", aviso.Text);
        Assert.Equal(120, barra.Maximum);
        Assert.Equal(40, barra.Value);
        Assert.False(((Button)Ayuda.Ver(ventana, "elegir")).Enabled);
        // Inactive with a failure message, the notice takes the error colour; with Listo it takes
        // 30, 107, 58 and the bar is hidden.
        Ayuda.Llamar(ventana, "Pintar", "{\"carpeta\": \"/a\", \"activa\": false, \"mensaje\": \"No se pudo mover\"}");
        Assert.Equal(Color.FromArgb(180, 77, 18), aviso.ForeColor);
        Ayuda.Llamar(ventana, "Pintar", "{\"carpeta\": \"/b\", \"activa\": false, \"mensaje\": \"Listo\"}");
        Assert.Equal(Color.FromArgb(30, 107, 58), aviso.ForeColor);
        Assert.False(barra.Visible);
    }
}
