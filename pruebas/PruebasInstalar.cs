/*
 * Runs the built Instalar.exe under mono as a separate process with its own HOME and the stubs
 * folder first on PATH, then judges the install by its files and by scanning /proc for processes
 * started from the installed folder. The first run must start one tray with /primera; once the
 * data folder exists, a silent reinstall must leave exactly one tray, without that flag. A plain
 * file where the Programs folder belongs makes the script fail, and its exit code 1 must come
 * back. Dispose kills every process found under the installed folder and asks the engine to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Instalar.exe corre como lo corre el usuario (README.md): bajo Mono, con stubs/ en el PATH para
// Windows PowerShell, y con una carpeta de usuario propia.
public class PruebasInstalar : IDisposable {
    /// <summary>
    /// The installer is looked for in the folder of this test assembly with pruebas replaced by
    /// 001_part.
    /// </summary>
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("pruebas", "001_part"), "Instalar.exe");
    private readonly string casa = Ayuda.Carpeta("instalar");
    private string Programa { get { return Path.Combine(casa, ".local", "share", "Programs", "Chatoteca"); } }

    private int Instalar(params string[] args) {
        string raiz = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(raiz, "stubs"))) raiz = Path.GetDirectoryName(raiz.TrimEnd('/'));
        var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args));
        info.UseShellExecute = false;
        info.RedirectStandardInput = true;
        info.EnvironmentVariables["HOME"] = casa;
        // Without the XDG variables the installer's folders follow HOME, which is why Programa is
        // built under casa.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        info.EnvironmentVariables["PATH"] = Path.Combine(raiz, "stubs") + ":" + info.EnvironmentVariables["PATH"];
        using (Process p = Process.Start(info)) {
            // Closing standard input at once gives any prompt end of input instead of a wait; the
            // run then has two minutes to finish.
            p.StandardInput.Close();
            Assert.True(p.WaitForExit(120000));
            return p.ExitCode;
        }
    }

    /// <summary>Los procesos que corren desde la carpeta instalada, con su línea de comando.</summary>
    private Dictionary<int, string> Procesos() {
        var procesos = new Dictionary<int, string>();
        foreach (string d in Directory.GetDirectories("/proc")) {
            string c;
            // Entries that are not processes, or that vanish while read, throw and are skipped;
            // NUL separators become spaces so Contains can match the path.
            try { c = File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' '); } catch { continue; }
            int pid;
            if (c.Contains(Programa) && int.TryParse(Path.GetFileName(d), out pid)) procesos[pid] = c;
        }
        return procesos;
    }

    /// <summary>Las líneas de comando de las bandejitas que corren desde la carpeta instalada.</summary>
    private string[] Bandejas() {
        string exe = Path.Combine(Programa, "Chatoteca.exe");
        return Procesos().Values.Where(c => c.Contains(exe)).ToArray();
    }

    [Fact]
    public void InstalaYAbreLaBandejita() {
        Assert.Equal(0, Instalar());
        Assert.True(File.Exists(Path.Combine(Programa, "python", "pythonw.exe")));
        Assert.True(Ayuda.Esperar(() => Bandejas().Length == 1 && Ayuda.Responde(), 60));
        Assert.Contains("/primera", Bandejas()[0]);
        Directory.CreateDirectory(Path.Combine(casa, "Chatoteca"));

        Assert.Equal(0, Instalar("/silencioso"));
        Assert.True(Ayuda.Esperar(() => Bandejas().Length == 1 && !Bandejas()[0].Contains("/primera"), 60));
    }

    [Fact]
    public void SiElScriptFallaDevuelveSuCodigo() {
        Directory.CreateDirectory(Path.Combine(casa, ".local", "share"));
        // A plain file named Programs blocks creating a folder with that name, so the script must
        // fail.
        File.WriteAllText(Path.Combine(casa, ".local", "share", "Programs"), "");
        Assert.Equal(1, Instalar("/silencioso"));
    }

    public void Dispose() {
        // Kill errors are ignored because a process may have exited in the meantime.
        foreach (int pid in Procesos().Keys) try { Process.GetProcessById(pid).Kill(); } catch { }
        // The engine is also asked to exit on its local URL; any error, such as it not running, is
        // ignored.
        try { int codigo; Bandeja.PedirJson(Ayuda.Motor + "salir", "{}", out codigo); } catch { }
    }
}
