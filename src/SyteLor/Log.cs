/*
 * Appends timestamped diagnostic lines to a log file under the user's AppData folder, one writer
 * at a time, and swallows every failure so logging never throws to callers.
 */
using System.IO;

namespace SyteLor.App;

/// Diagnostico do SyteLor.
/// Arquivo em %AppData%\SyteLor\log.txt, zerado a cada 200 KB.
internal static class Log
{
    public static string Caminho
    {
        get
        {
            var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyteLor");
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, "log.txt");
        }
    }

    private static readonly object _trava = new();

    public static void Escrever(string texto)
    {
        try
        {
            lock (_trava)
            {
                var caminho = Caminho;
                // Deleting before appending means the line that crosses 200,000 bytes starts a
                // fresh file.
                if (File.Exists(caminho) && new FileInfo(caminho).Length > 200_000) File.Delete(caminho);
                File.AppendAllText(caminho, DateTime.Now.ToString("dd/MM HH:mm:ss") + "  " + texto + Environment.NewLine);
            }
        }
        catch (Exception) { }
    }
}
