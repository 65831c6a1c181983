/*
 * Keeps one image together with its marks and a per-document undo stack. Novo hands the image to
 * Historico.Guardar and keeps the returned path as Arquivo. DoArquivo rebuilds a document from
 * such a path and turns each stored record into an Anotacao. Gravar writes the current marks back
 * under the same path, and the thumbnail is built on first request and then cached.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyteLor.Core.Util;

namespace SyteLor.Core.Editor;

/// <summary>Um documento (imagem) com as suas marcações.</summary>
public sealed class Documento
{
    public required BitmapSource Imagem { get; init; }
    public required string Arquivo { get; init; }
    public required DateTime Quando { get; init; }
    public string Rotulo => Quando.ToString("HH:mm");

    /// <summary>Miniatura pequena, preparada de uma vez.</summary>
    public BitmapSource? Miniatura { get; private set; }

    public List<Anotacao> Itens { get; } = new();

    /// <summary>Passos do "anular" por documento.</summary>
    public Stack<List<Anotacao>> Desfazer { get; } = new();

    public static Documento Novo(BitmapSource imagem, DateTime quando)
    {
        var arquivo = Historico.Guardar(imagem, quando);
        return new Documento { Imagem = imagem, Arquivo = arquivo, Quando = quando };
    }

    /// <summary>Reabre um documento do histórico, com as marcações gravadas.</summary>
    public static Documento? DoArquivo(string caminho)
    {
        var img = Historico.Ler(caminho);
        // An unreadable image yields null instead of a document, so callers must check the result.
        if (img == null) return null;
        // The time comes from the file's last write, so a document saved again later shows that
        // later time.
        var doc = new Documento { Imagem = img, Arquivo = caminho, Quando = File.GetLastWriteTime(caminho) };
        foreach (var s in Historico.LerMarcacoes(caminho)) doc.Itens.Add(Anotacao.DoArquivo(s));
        return doc;
    }

    /// <summary>
    /// Only Itens is written; the Desfazer stack is not saved.
    /// </summary>
    public void Gravar() => Historico.GravarMarcacoes(Arquivo, Itens.Select(i => i.ParaArquivo()));

    public BitmapSource PrepararMiniatura(int larguraMax = 56, int alturaMax = 38)
    {
        // After the first call the cached thumbnail is returned, even if different limits are
        // passed.
        if (Miniatura != null) return Miniatura;
        // The smaller ratio keeps both sides within the limits: 1920x1080 gives min(0.029, 0.035)
        // = 0.029, which is about 56x31.
        double escala = Math.Min((double)larguraMax / Imagem.PixelWidth, (double)alturaMax / Imagem.PixelHeight);
        // Images already smaller than the limits are never enlarged.
        if (escala > 1) escala = 1;
        var t = new TransformedBitmap(Imagem, new ScaleTransform(escala, escala));
        t.Freeze();
        Miniatura = t;
        return t;
    }
}
