/*
 * Ayudas de las pruebas. Las pruebas corren con HOME en una carpeta propia (pruebas.runsettings),
 * así que la carpeta de datos de Chatoteca es la de esa carpeta. El motor es el de stubs/, que la
 * bandejita enciende desde python\ al lado de Chatoteca.exe, en la carpeta de las pruebas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Ayuda {
    public static readonly string Datos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Chatoteca");
    public const string Motor = "http://127.0.0.1:8765/local/";

    /// <summary>Deja la carpeta de datos sin nada más que estos ajustes del motor.</summary>
    public static void Ajustes(string json) {
        if (Directory.Exists(Datos)) Directory.Delete(Datos, true);
        Directory.CreateDirectory(Datos);
        File.WriteAllText(Path.Combine(Datos, "ajustes.json"), json);
    }

    /// <summary>Una carpeta nueva y vacía, con el nombre dado, en la carpeta de las pruebas.</summary>
    public static string Carpeta(string nombre) {
        string c = Path.Combine(Path.GetDirectoryName(Datos), nombre);
        if (Directory.Exists(c)) Directory.Delete(c, true);
        Directory.CreateDirectory(c);
        return c;
    }

    public static object Ver(object o, string campo) {
        return o.GetType().GetField(campo, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static void Poner(object o, string campo, object valor) {
        o.GetType().GetField(campo, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, valor);
    }

    public static object Llamar(object o, string metodo, params object[] a) {
        Type t = o as Type ?? o.GetType();
        return t.GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(o is Type ? null : o, a);
    }

    /// <summary>Atiende los eventos de la ventana hasta que se cumpla la condición.</summary>
    public static bool Esperar(Func<bool> cumple, int segundos = 20) {
        DateTime hasta = DateTime.Now.AddSeconds(segundos);
        while (!cumple()) {
            if (DateTime.Now > hasta) return false;
            Application.DoEvents();
            Thread.Sleep(100);
        }
        return true;
    }

    public static T Ver<T>(Type t, string campo) {
        return (T)t.GetField(campo, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    /// <summary>El botón de la ventana con ese texto.</summary>
    public static Button Boton(Control c, string texto) {
        if (c is Button && c.Text == texto) return (Button)c;
        foreach (Control hijo in c.Controls) { Button b = Boton(hijo, texto); if (b != null) return b; }
        return null;
    }

    public static bool Responde() {
        try { int c; Bandeja.PedirJson(Motor + "estado", null, out c); return c == 200; } catch { return false; }
    }

    /// <summary>
    /// Contesta, en orden, los próximos diálogos modales de este hilo: un DialogResult para un
    /// MessageBox, o una carpeta para el diálogo de elegir carpeta.
    /// </summary>
    public static void Contestar(params object[] respuestas) {
        Queue<object> cola = new Queue<object>(respuestas);
        HashSet<Form> vistos = new HashSet<Form>();
        System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer { Interval = 200 };
        reloj.Tick += delegate {
            foreach (Form f in Application.OpenForms) {
                if (!f.Modal || !vistos.Add(f)) continue;
                object r = cola.Dequeue();
                if (cola.Count == 0) reloj.Stop();
                if (r is string) {
                    FolderBrowserDialog d = (FolderBrowserDialog)f.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    d.SelectedPath = (string)r;
                    r = DialogResult.OK;
                }
                f.DialogResult = (DialogResult)r;
                return;
            }
        };
        reloj.Start();
    }
}

/// <summary>Una bandejita de verdad, con su motor; al final se apaga el motor.</summary>
public abstract class ConBandeja : IDisposable {
    internal Bandeja bandeja;

    internal Bandeja Abrir(string ajustes) {
        Ayuda.Ajustes(ajustes);
        bandeja = new Bandeja(false, new EventWaitHandle(false, EventResetMode.AutoReset));
        Assert.True(Ayuda.Esperar(Ayuda.Responde), "el motor no arrancó");
        return bandeja;
    }

    public void Dispose() {
        foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>())) f.Dispose();
        if (bandeja == null) return;
        // Sus relojes se detienen: si no, revisarían (y encenderían el motor) en otras pruebas.
        ((System.Windows.Forms.Timer)Ayuda.Ver(bandeja, "reloj")).Stop();
        ((System.Windows.Forms.Timer)Ayuda.Ver(bandeja, "relojCopia")).Stop();
        ((NotifyIcon)Ayuda.Ver(bandeja, "icono")).Visible = false;
        Ayuda.Llamar(bandeja, "Detener");
    }
}
