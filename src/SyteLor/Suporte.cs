using System.Diagnostics;

namespace SyteLor.App;

/// Leva o cliente ao WhatsApp do suporte, com a mensagem ja escrita.
/// wa.me abre o app do WhatsApp (ou a versao web) sem precisar de conta.
internal static class Suporte
{
    public const string Numero = "5500900000000";

    public static void Abrir()
    {
        // Percent-encodes spaces and accented letters so the message survives inside the query
        // string.
        var texto = Uri.EscapeDataString("Olá, preciso de ajuda com o SyteLor.");
        // UseShellExecute lets the system open the link in the default handler instead of running
        // it as a program.
        try { Process.Start(new ProcessStartInfo("https://wa.me/" + Numero + "?text=" + texto) { UseShellExecute = true }); }
        catch (Exception e) { Log.Escrever("suporte: " + e.Message); }
    }
}
