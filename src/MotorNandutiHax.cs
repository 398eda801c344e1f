/*
 * Starts a batch script that sits beside the executable by running it through cmd with each
 * argument quoted. If the script is missing, it first unpacks the resources under the package
 * prefix into a per-user folder named after the embedded version and deletes other version
 * folders. When javaw.exe is found under either known Java folder, the console window is hidden.
 * Any exception is shown to the user and turns into exit code 1.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Reflection;

// NandutiHax - Motor NandutiHax
//
// Atajo fino: un exe pequeño que SOLO lanza MotorNandutiHax.bat que está
// al lado (o desempaqueta el zip de adentro si lo sacaron solo).
static class MotorNandutiHax
{
    /// <summary>
    /// Resource-name prefix marking the unpacked files; the prefix is stripped to get each file's
    /// relative path.
    /// </summary>
    const string ADENTRO = "paquete/"; // carpeta del zip externo dentro de mis recursos

    static string Datos()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MotorNandutiHax");
    }

    // Si ya hay Java (la segunda bajada), el atajo vuela solo abrir sin la
    // consola de "cargando"; en la primera corrida hace falta ver eso.
    static bool HayJavaListo()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] raices = new string[] {
            Path.Combine(local, "MotorNandutiHax", "java"),
            Path.Combine(local, "NanduApp", "java") // carpeta que usó en su momento
        };
        foreach (string raiz in raices)
        {
            try
            {
                // A recursive search can throw on unreadable subfolders; the empty catch just
                // moves on to the next root.
                if (Directory.Exists(raiz)
                    && Directory.GetFiles(raiz, "javaw.exe", SearchOption.AllDirectories).Length > 0)
                    return true;
            }
            catch { }
        }
        return false;
    }

    // Por si la carpeta se mudó de lugar: saca el zip que lleva adentro
    // y lo deja todo junto en una carpeta escribible de ESTE usuario,
    // igual de completo que el zip de afuera.
    static string Desempaquetar()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        string[] nombres = asm.GetManifestResourceNames();

        // El nombre de la carpeta va con la versión del zip de adentro
        // (version.txt): al subir de versión se abre en una carpeta nueva
        // en vez de pisar la que ya tiene Windows en uso.
        string ver = "0";
        bool tieneZip = false;
        // With no version.txt resource, ver stays "0", so files go to programa-0.
        foreach (string nombre in nombres)
        {
            if (nombre == "version.txt")
                using (StreamReader r = new StreamReader(asm.GetManifestResourceStream(nombre)))
                    ver = r.ReadToEnd().Trim();
            if (nombre.StartsWith(ADENTRO))
                tieneZip = true;
        }
        // Null tells Main there is nothing to unpack, and Main shows the missing-script warning.
        if (!tieneZip) return null; // el zip por separado fue a parar aparte

        // For example, a version.txt containing "2.1" gives
        // LocalApplicationData\MotorNandutiHax\programa-2.1.
        string destino = Path.Combine(Datos(), "programa-" + ver);

        foreach (string nombre in nombres)
        {
            if (!nombre.StartsWith(ADENTRO)) continue;
            // A resource named "paquete/bin/a.dll" becomes bin\a.dll under destino.
            string rel = nombre.Substring(ADENTRO.Length).Replace('/', Path.DirectorySeparatorChar);
            string archivo = Path.Combine(destino, rel);
            using (Stream s = asm.GetManifestResourceStream(nombre))
            {
                // Si ya está (mismo tamaño) no lo vuelve a escribir: las
                // corridas siguientes arrancan al toque.
                if (File.Exists(archivo) && new FileInfo(archivo).Length == s.Length) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(archivo));
                // Escribimos a un costado y recién al final movemos: si Windows
                // (Defender) clava un archivo mientras lo copiamos, no queda
                // a medio escribir y no se rompe nada.
                string tmp = archivo + ".tmp";
                using (FileStream f = File.Create(tmp))
                    s.CopyTo(f);
                // File.Move throws if the target exists, so the old file is deleted first.
                if (File.Exists(archivo)) File.Delete(archivo);
                File.Move(tmp, archivo);
            }
        }

        // Sacamos las carpetas de versiones viejas del programa,
        // así no se acumulan por ahí. Si una quedó clavada (Windows/Defender
        // todavía la tiene abierta) seguimos: la próxima corrida vuelve a
        // intentar.
        try
        {
            // The outer catch covers a failure while listing the folders; the inner catch skips a
            // single folder that cannot be deleted.
            foreach (string vieja in Directory.GetDirectories(Datos(), "programa-*"))
            {
                // Keeps the folder just filled; the comparison ignores case because Windows paths
                // do.
                if (string.Equals(vieja, destino, StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.Delete(vieja, true); } catch { }
            }
        }
        catch { }

        return destino;
    }

    // Cada argumento va entre comillas para que cmd no lo interprete.
    static string Citar(string[] argumentos)
    {
        string[] partes = new string[argumentos.Length];
        for (int i = 0; i < argumentos.Length; i++)
            partes[i] = "\"" + (argumentos[i] ?? "").Replace("\"", "") + "\"";
        return string.Join(" ", partes);
    }

    [STAThread]
    static int Main(string[] argumentos)
    {
        try
        {
            // The executable's own folder, which can differ from the current directory.
            string carpeta = AppDomain.CurrentDomain.BaseDirectory;
            string bat = Path.Combine(carpeta, "MotorNandutiHax.bat");

            if (!File.Exists(bat))
            {
                // After this call, carpeta is the unpacked folder, or null.
                carpeta = Desempaquetar();
                if (carpeta == null)
                {
                    MessageBox.Show(
                        "Falta MotorNandutiHax.bat al lado de este programa.\n\n"
                        + "Descomprimi la carpeta ENTERA y abri el programa desde ahi, sin sacar archivos de adentro.",
                        "Motor NandutiHax", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 1;
                }
                bat = Path.Combine(carpeta, "MotorNandutiHax.bat");
            }

            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                "/c \"\"" + bat + "\" " + Citar(argumentos) + "\"");
            // The script runs from the folder that holds it, whether that is next to the exe or
            // the unpacked copy.
            psi.WorkingDirectory = carpeta;
            psi.UseShellExecute = false;
            // Hidden only if javaw.exe was found; otherwise the console stays visible for the
            // first run.
            psi.CreateNoWindow = HayJavaListo();
            Process.Start(psi);
            // Does not wait for the script; 0 only means the process was started.
            return 0;
        }
        catch (Exception e)
        {
            MessageBox.Show(
                "No se pudo abrir el motor:\n" + e.Message + "\n\n"
                + "Si sigue pasando, baja la otra descarga de la web (el .zip) y abri MotorNandutiHax.bat.",
                "Motor NandutiHax", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
