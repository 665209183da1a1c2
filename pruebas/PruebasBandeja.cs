/*
 * Drives a real tray and its engine through reflection, calling the private Revisar directly
 * instead of waiting for its timer, then checking the private color field, the icon tooltip, the
 * engine Process and icono.log. Each test starts with Abrir, which rewrites ajustes.json and waits
 * until the engine answers its status URL; the base class Dispose stops the timers and the engine
 * afterwards. The cases are the yellow-to-green change once a phone folder is set, restarts after
 * a crash, on request or after a silent engine, the exit question, and the phone copy shown in
 * icon and window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class PruebasBandeja : ConBandeja {
    private NotifyIcon Icono() { return (NotifyIcon)Ayuda.Ver(bandeja, "icono"); }
    /// <summary>
    /// Items are matched by exact visible text; First throws when no item matches, which fails the
    /// test.
    /// </summary>
    private ToolStripItem Menu(string texto) { return Icono().ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == texto); }
    private void Revisar() { Ayuda.Llamar(bandeja, "Revisar"); }
    private string Color() { return (string)Ayuda.Ver(bandeja, "color"); }

    [Fact]
    public void SePoneVerdeCuandoElCelularEntra() {
        Abrir("{}");
        Revisar();
        Assert.Equal("amarillo", Color());
        Assert.Equal("Chatoteca: falta entrar desde el celular", Icono().Text);
        // The phone setting is rewritten after the tray is already running; the test expects the
        // next Revisar to read it and turn green without a restart.
        File.WriteAllText(Path.Combine(Ayuda.Datos, "ajustes.json"), "{\"celular\": \"" + Ayuda.Carpeta("celular") + "\"}");
        Revisar();
        Assert.Equal("verde", Color());
        Assert.Equal("Chatoteca: funcionando", Icono().Text);
    }

    [Fact]
    public void SiElMotorSeCierraLoVuelveAEncender() {
        Abrir("{}");
        Process antes = (Process)Ayuda.Ver(bandeja, "proceso");
        // Killing the engine and waiting for it to exit makes the next Revisar find a dead
        // process: it must go red, start a new Process object and log the reason.
        antes.Kill(); antes.WaitForExit();
        Revisar();
        Assert.Equal("rojo", Color());
        Assert.NotSame(antes, Ayuda.Ver(bandeja, "proceso"));
        Assert.True(Ayuda.Esperar(Ayuda.Responde));
        Assert.Contains("Reinicio: se había cerrado", File.ReadAllText(Path.Combine(Ayuda.Datos, "icono.log")));
    }

    [Fact]
    public void ReiniciarDelMenuVuelveAEncenderElMotor() {
        Abrir("{}");
        Process antes = (Process)Ayuda.Ver(bandeja, "proceso");
        // PerformClick runs the handler synchronously, so the old engine must already have exited
        // when it returns.
        Menu("Reiniciar").PerformClick();
        Assert.True(antes.HasExited);
        Assert.True(Ayuda.Esperar(Ayuda.Responde));
        Assert.Contains("Reinicio: pedido por el usuario", File.ReadAllText(Path.Combine(Ayuda.Datos, "icono.log")));
    }

    // Un motor vivo que no contesta: gracia de 40 s al arrancar, luego 3 fallas seguidas; y
    // después de varios reinicios, una pausa antes del siguiente.
    [Fact]
    public void RevisarEsperaAntesDeReiniciar() {
        Abrir("{}");
        // The real engine is stopped so a process that lives but never answers can take its place;
        // sleep 60 stays alive a minute and every status request to it fails.
        Ayuda.Llamar(bandeja, "Detener");
        Process mudo = Process.Start("sleep", "60");
        Ayuda.Poner(bandeja, "proceso", mudo);
        // A start time of now is inside the 40 s grace, so this Revisar only reports that it is
        // starting.
        Ayuda.Poner(bandeja, "arranque", DateTime.Now);
        Revisar();
        Assert.Equal("Chatoteca: arrancando…", Icono().Text);
        // MinValue puts the start far in the past; two failed checks turn it red but keep the same
        // process, and the third kills it and starts a new engine.
        Ayuda.Poner(bandeja, "arranque", DateTime.MinValue);
        Revisar(); Revisar();
        Assert.Equal("rojo", Color());
        Assert.Same(mudo, Ayuda.Ver(bandeja, "proceso"));
        Revisar();
        Assert.True(mudo.HasExited);
        Assert.True(Ayuda.Esperar(Ayuda.Responde));

        // With reinicios already at 3 and no engine, Revisar must hold off: the tooltip says it
        // does not respond and proceso stays null.
        Ayuda.Llamar(bandeja, "Detener");
        Ayuda.Poner(bandeja, "reinicios", 3);
        Revisar();
        Assert.Equal("Chatoteca: no responde", Icono().Text);
        Assert.Null(Ayuda.Ver(bandeja, "proceso"));
    }

    [Fact]
    public void SalirPreguntaYApagaElMotor() {
        Abrir("{}");
        // Contestar arms its timer before the click, since the MessageBox blocks inside
        // PerformClick; No leaves the engine answering, Yes stops it and hides the icon.
        Ayuda.Contestar(DialogResult.No);
        Menu("Salir").PerformClick();
        Assert.True(Ayuda.Responde());
        Ayuda.Contestar(DialogResult.Yes);
        Menu("Salir").PerformClick();
        Assert.False(Ayuda.Responde());
        Assert.False(Icono().Visible);
    }

    [Fact]
    public void LaCopiaDelCelularSeVeEnElIconoYEnSuVentana() {
        string celular = Ayuda.Carpeta("celular");
        // A fixed seed makes the 300000 bytes repeatable; 300000 / 1024 ≈ 292.97, which the window
        // shows as 293.0 KB.
        byte[] foto = new byte[300000];
        new Random(1).NextBytes(foto);
        File.WriteAllBytes(Path.Combine(celular, "foto.jpg"), foto);
        Abrir("{\"celular\": \"" + celular + "\", \"velocidad\": 100000}");
        Revisar();
        // MirarCopia is called on every poll rather than waiting for its timer, while Esperar
        // keeps pumping window events.
        Assert.True(Ayuda.Esperar(() => {
            Ayuda.Llamar(bandeja, "MirarCopia");
            return Icono().Text.StartsWith("Chatoteca: copiando tu WhatsApp ");
        }));
        // The copy window is expected to have been opened by MirarCopia and kept in the static
        // field abierta.
        VentanaCopia ventana = Ayuda.Ver<VentanaCopia>(typeof(VentanaCopia), "abierta");
        Label titulo = (Label)Ayuda.Ver(ventana, "titulo");
        Assert.Equal("Copiando tu WhatsApp a esta computadora", titulo.Text);
        Assert.True(Ayuda.Esperar(() => titulo.Text.StartsWith("¡Listo!")));
        Assert.Equal("Listo: 1 archivos copiados (293.0 KB)", ((Label)Ayuda.Ver(ventana, "tiempo")).Text);
        Assert.Equal(foto, File.ReadAllBytes(Path.Combine(Ayuda.Datos, "biblioteca", "foto.jpg")));
        // After the copy ends, one more MirarCopia puts the tooltip back to the normal running
        // text.
        Ayuda.Llamar(bandeja, "MirarCopia");
        Assert.Equal("Chatoteca: funcionando", Icono().Text);
    }
}
