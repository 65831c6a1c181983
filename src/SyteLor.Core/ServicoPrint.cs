using System.Windows.Media.Imaging;
using SyteLor.Core.Captura;
using SyteLor.Core.Editor;
using SyteLor.Core.Util;

namespace SyteLor.Core;

/// <summary>
/// As duas teclas de print: congela a tela, a pessoa escolhe a janela, o controle ou
/// arrasta uma área, e o recorte vai para a área de transferência. A primeira abre o
/// editor; a segunda (rápida) só guarda no histórico.
/// </summary>
public static class ServicoPrint
{
    public static event Action<Exception>? Falhou;
    public static event Action? Copiou;

    // Tecla apertada com a escolha aberta não abre outra por cima
    private static bool _escolhendo;

    public static void Disparar() => Printar(recorte => JanelaEditor.Mostrar(recorte, DateTime.Now));

    public static void DispararRapido() => Printar(recorte =>
    {
        JanelaEditor.GuardarSemMostrar(recorte, DateTime.Now);
        Copiou?.Invoke();
    });

    private static void Printar(Action<BitmapSource> depois)
    {
        // The flag is cleared in finally, so a cancel or an exception never leaves both keys dead.
        if (_escolhendo) return;
        _escolhendo = true;
        try
        {
            var foto = CapturaTela.Capturar();
            var area = JanelaSelecao.Escolher(foto);
            // null means the person cancelled: nothing is copied and depois is not called.
            if (area == null) return;
            var recorte = CapturaTela.Recortar(foto.Imagem, foto.ParaFoto(area.Value));
            // Copied before depois runs, so a busy clipboard stops the editor and history and goes
            // out through Falhou.
            if (!AreaTransferencia.Copiar(recorte))
                throw new InvalidOperationException("a area de transferencia esta ocupada. Tente de novo.");
            depois(recorte);
        }
        catch (Exception ex)
        {
            // With no subscriber the error is simply dropped.
            Falhou?.Invoke(ex);
        }
        finally
        {
            _escolhendo = false;
        }
    }
}
