using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SyteLor.Tests;

/// <summary>
/// Antes de qualquer teste: a pasta do usuario (Imagens, AppData) vira uma pasta temporaria,
/// e o site, sem SYTELOR_SITE, e o substituto de stubs/site ligado aqui numa porta livre - nunca o de verdade.
/// </summary>
internal static class PastaTemporaria
{
    /// <summary>
    /// A fresh name per run, so runs never share files.
    /// </summary>
    public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "sytelor-testes-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before any test, so every path is computed after HOME is redirected.
    /// </summary>
    [ModuleInitializer]
    internal static void Preparar()
    {
        // No Windows o AppData sempre existe; aqui ela e criada para a licenca e o log caberem nela
        var appData = Directory.CreateDirectory(Path.Combine(Raiz, ".config")).FullName;
        Environment.SetEnvironmentVariable("HOME", Raiz);
        // On Unix .NET resolves AppData from XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        if (Environment.GetEnvironmentVariable("SYTELOR_SITE") == null)
            Environment.SetEnvironmentVariable("SYTELOR_SITE", "http://127.0.0.1:" + LigarSubstituto());
    }

    // Liga o substituto do site (o Program de stubs/site) neste processo e espera ele escutar
    private static int LigarSubstituto()
    {
        // Port 0 makes the OS pick a free port, released before the substitute binds it.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        var entrada = Assembly.Load("SiteSubstituto").EntryPoint!;
        new Thread(() => entrada.Invoke(null, [new[] { porta.ToString() }])) { IsBackground = true }.Start();
        // 100 tries of 100 ms, about 10 s; then the SocketException escapes and startup fails.
        for (var tentativa = 0; ; tentativa++)
        {
            try { using var teste = new TcpClient("127.0.0.1", porta); return porta; }
            catch (SocketException) when (tentativa < 100) { Thread.Sleep(100); }
        }
    }
}
