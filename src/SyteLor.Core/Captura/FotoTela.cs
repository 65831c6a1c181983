using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using static SyteLor.Core.Interop.Nativo;

namespace SyteLor.Core.Captura;

/// <summary>
/// Foto da tela inteira (todos os monitores, mesmo os com escala diferente),
/// guardada em pixels físicos e não pro-rata.
///
/// ORIGEM: o virtual desktop nem sempre começa em zero — monitor à esquerda do
/// principal dá X negativo. Por isso as coordenadas de tela precisam ser
/// deslocadas por estas margens antes de apontar pixels da foto.
/// </summary>
public sealed class FotoTela
{
    public required BitmapSource Imagem { get; init; }
    public required int OrigemX { get; init; }
    public required int OrigemY { get; init; }

    public int Largura => Imagem.PixelWidth;
    public int Altura => Imagem.PixelHeight;

    /// <summary>Converte uma área da tela física para coordenadas desta foto.</summary>
    public Rect ParaFoto(Rect telaFisica)
        => new(telaFisica.X - OrigemX, telaFisica.Y - OrigemY,
               telaFisica.Width, telaFisica.Height);
}

/// <summary>Sistema de captura: GDI puro, todos os monitores.</summary>
public static class CapturaTela
{
    public static FotoTela Capturar()
    {
        int x = GetSystemMetrics(SM_XVIRTUALSCREEN);
        int y = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int larg = GetSystemMetrics(SM_CXVIRTUALSCREEN);
        int alt = GetSystemMetrics(SM_CYVIRTUALSCREEN);
        // GetSystemMetrics returns 0 when it fails, and a zero-sized bitmap cannot be created, so
        // failure stops here.
        if (larg <= 0 || alt <= 0) throw new InvalidOperationException("Nao consegui medir a area de trabalho.");

        IntPtr telaSrc = GetDC(IntPtr.Zero);
        IntPtr mem = IntPtr.Zero, bmp = IntPtr.Zero, velho = IntPtr.Zero;
        try
        {
            mem = CreateCompatibleDC(telaSrc);
            bmp = CreateCompatibleBitmap(telaSrc, larg, alt);
            velho = SelectObject(mem, bmp);
            // Reading from x, y puts the virtual screen's top-left corner, which can be negative,
            // at pixel 0,0 of the bitmap.
            BitBlt(mem, 0, 0, larg, alt, telaSrc, x, y, CAPTUREBLT | SRCCOPY);
            // The bitmap is selected out of the memory DC before it is wrapped, and before
            // DeleteObject runs in the finally block.
            SelectObject(mem, velho);

            var img = Imaging.CreateBitmapSourceFromHBitmap(
                bmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen, so the image can be shared and kept after the GDI handles are released.
            img.Freeze();
            return new FotoTela { Imagem = img, OrigemX = x, OrigemY = y };
        }
        finally
        {
            // Cleanup runs in reverse order of creation, and only for handles that were actually
            // obtained.
            if (bmp != IntPtr.Zero) DeleteObject(bmp);
            if (mem != IntPtr.Zero) DeleteDC(mem);
            if (telaSrc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, telaSrc);
        }
    }

    /// <summary>Recorta a foto pela área escolhida (já em pixels dela).</summary>
    public static BitmapSource Recortar(BitmapSource fonte, Rect area)
    {
        // Rounds the area and clips it to the image. Example: X -3.4, width 10 gives x 0 and width
        // 7.
        int x = Math.Max(0, (int)Math.Round(area.X));
        int y = Math.Max(0, (int)Math.Round(area.Y));
        int larg = Math.Min(fonte.PixelWidth, (int)Math.Round(area.X) + (int)Math.Round(area.Width)) - x;
        int alt = Math.Min(fonte.PixelHeight, (int)Math.Round(area.Y) + (int)Math.Round(area.Height)) - y;
        // Also covers areas that lie completely outside the photo.
        if (larg < 1 || alt < 1) throw new InvalidOperationException("Area escolhida pequena demais.");

        var corte = new CroppedBitmap(fonte, new Int32Rect(x, y, larg, alt));
        corte.Freeze();
        return corte;
    }
}
