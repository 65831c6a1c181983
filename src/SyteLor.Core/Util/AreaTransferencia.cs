using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SyteLor.Core.Util;

/// <summary>Leva o print para a área de transferência e para arquivo.</summary>
public static class AreaTransferencia
{
    /// <summary>A pasta dos prints, dentro de Imagens. Criada se faltar.</summary>
    public static string PastaPadrao()
    {
        var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolderOption.Create), "SyteLor");
        // A no-op when the folder exists; calling it every time recreates a folder deleted while
        // running.
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    /// <summary>false quando outro programa está segurando a área de transferência.</summary>
    public static bool Copiar(BitmapSource imagem)
    {
        try
        {
            // SetImage throws when another process holds the clipboard; every exception here
            // becomes false.
            Clipboard.SetImage(imagem);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void SalvarPng(BitmapSource imagem, string arquivo)
    {
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(imagem));
        // File.Create overwrites a file that already has this name.
        using var saida = File.Create(arquivo);
        png.Save(saida);
    }
}
