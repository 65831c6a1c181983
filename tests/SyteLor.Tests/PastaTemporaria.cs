using System.Runtime.CompilerServices;

namespace SyteLor.Tests;

/// <summary>
/// Antes de qualquer teste: a pasta do usuario (Imagens, AppData) vira uma pasta temporaria,
/// e o site, sem SYTELOR_SITE, e o substituto nesta maquina - nunca o de verdade.
/// </summary>
internal static class PastaTemporaria
{
    public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "sytelor-testes-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Preparar()
    {
        // No Windows o AppData sempre existe; aqui ela e criada para a licenca e o log caberem nela
        var appData = Directory.CreateDirectory(Path.Combine(Raiz, ".config")).FullName;
        Environment.SetEnvironmentVariable("HOME", Raiz);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        Environment.SetEnvironmentVariable("SYTELOR_SITE",
            Environment.GetEnvironmentVariable("SYTELOR_SITE") ?? "http://127.0.0.1:5080");
    }
}
