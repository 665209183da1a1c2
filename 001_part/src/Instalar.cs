/*
 * Unpacks two embedded resources into a uniquely named temp folder, runs the extracted script with
 * the system's Windows PowerShell, waits for it, and returns its exit code. The folder is removed
 * in the finally block whether or not the run succeeds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

// Instalador de Chatoteca para Windows.
//
// Este programa es un envoltorio de doble clic.  Lleva dentro dos archivos:
//
//   programa.zip    la aplicacion ya construida (los archivos de Chatoteca)
//   instalar.ps1    el script que hace el trabajo de verdad
//
// No instala nada por su cuenta.  Lo unico que hace es sacar esos dos
// archivos a una carpeta temporal y ejecutar el script de PowerShell que
// los conoce a ambos.
internal static class Instalar
{
    private static int Main(string[] args)
    {
        // A GUID formatted with "N" gives 32 hex digits; the first 8 are kept, e.g.
        // chatoteca-instalar-3f9a1c2e.
        string tmp = Path.Combine(Path.GetTempPath(), "chatoteca-instalar-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        int resultado;
        try
        {
            Directory.CreateDirectory(tmp);
            Asm.Sacar("programa.zip", Path.Combine(tmp, "programa.zip"));
            Asm.Sacar("instalar.ps1", Path.Combine(tmp, "instalar.ps1"));

            // Only the first argument counts, compared exactly and case-sensitively, so
            // "/SILENCIOSO" or a later position keeps the window visible.
            bool silencioso = args.Length > 0 && args[0] == "/silencioso";

            var info = new ProcessStartInfo();
            info.FileName = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            // The flag appears twice: before -File it hides PowerShell's window, and after -File
            // it is passed on to the script.
            info.Arguments =
                "-NoProfile -ExecutionPolicy Bypass" +
                (silencioso ? " -WindowStyle Hidden" : "") +
                " -File \"" + Path.Combine(tmp, "instalar.ps1") + "\"" +
                (silencioso ? " /silencioso" : "");
            info.UseShellExecute = false;
            info.CreateNoWindow = silencioso;
            info.WorkingDirectory = tmp;

            Process p = Process.Start(info);
            // Waiting here keeps the extracted files in place until the script finishes.
            p.WaitForExit();
            resultado = p.ExitCode;
        }
        finally
        {
            // Limpiar la carpeta temporal.  Si algo la tiene abierta, no pasa nada.
            try { Directory.Delete(tmp, true); } catch { }
        }

        return resultado;
    }
}

// Ayudante muy chico para sacar un recurso del ensamblado y ponerlo en disco.
internal static class Asm
{
    /// <summary>
    /// File.Create overwrites any existing file at destino.
    /// </summary>
    public static void Sacar(string nombre, string destino)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(nombre))
        using (FileStream f = File.Create(destino))
        {
            s.CopyTo(f);
        }
    }
}
