using System.Runtime.InteropServices;
using System.Windows;
using static SyteLor.Core.Interop.Nativo;

namespace SyteLor.Core.Captura;

/// <summary>
/// Detecta a área sob o cursor por janela e por controle: a primeira janela visível
/// (do topo pra baixo) que contém o cursor, e dentro dela o menor controle visível
/// que cobre o cursor (uma grade, um campo, uma tabela...). Sem controle menor,
/// fica a borda da própria janela.
/// </summary>
public sealed class DetectorAreas
{
    private const int WS_EX_TRANSPARENT = 0x20;

    private readonly Rect _limite;
    private readonly IntPtr _ignorar;
    private readonly List<(IntPtr Hwnd, Rect Borda)> _janelas = new();
    private readonly Dictionary<IntPtr, List<Rect>> _filhosCache = new();

    public DetectorAreas(Rect areaTotalFisica, IntPtr janelaAIgnorar)
    {
        _limite = areaTotalFisica;
        _ignorar = janelaAIgnorar;
        // Windows are captured once here; moves or new windows after construction are not seen.
        Mapear();
    }

    private void Mapear()
    {
        // EnumWindows yields top-level windows from the top of the Z order down, so the first
        // match in AreaSob is the topmost window.
        EnumWindows((h, _) =>
        {
            if (h == _ignorar) { return true; }
            if (!IsWindowVisible(h) || IsIconic(h)) { return true; }
            if (EstaOculta(h)) { return true; }
            // WS_EX_TRANSPARENT: janela que deixa o mouse passar — não é área de verdade.
            if ((GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TRANSPARENT) != 0) { return true; }

            var borda = Borda(h);
            if (borda.Width < 8 || borda.Height < 8) { return true; }
            // Rect.Empty from a failed Borda, or no overlap, has negative-infinite size and is
            // dropped by the check below.
            borda.Intersect(_limite);
            if (borda.Width < 8 || borda.Height < 8) { return true; }
            _janelas.Add((h, borda));
            return true;
        }, IntPtr.Zero);
    }

    private static bool EstaOculta(IntPtr h)
    {
        // If the DWM call fails, the window counts as not cloaked.
        return DwmGetWindowAttribute(h,
            DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;
    }

    /// <summary>Borda REAL da janela. Usa o DWM e faz fallback em GetWindowRect.</summary>
    private static Rect Borda(IntPtr h)
    {
        RECT r;
        // A zero-width DWM result also falls back to GetWindowRect.
        if (DwmGetWindowAttribute(h,
            DWMWA_EXTENDED_FRAME_BOUNDS,
            out r, Marshal.SizeOf<RECT>()) == 0
            && r.Right > r.Left)
        {
            return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }
        if (GetWindowRect(h, out r))
        {
            return new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }
        return Rect.Empty;
    }

    private List<Rect> Filhos(IntPtr pai)
    {
        // Child rectangles are cached per parent for the detector's lifetime.
        if (_filhosCache.TryGetValue(pai, out var cache)) { return cache; }
        var lista = new List<Rect>();
        EnumChildWindows(pai, (h, _) =>
        {
            if (!IsWindowVisible(h)) { return true; }
            RECT r;
            if (!GetWindowRect(h, out r)) { return true; }
            var b = new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
            if (b.Width < 12 || b.Height < 12) { return true; }
            b.Intersect(_limite);
            if (b.Width < 12 || b.Height < 12) { return true; }
            lista.Add(b);
            return true;
        }, IntPtr.Zero);
        _filhosCache[pai] = lista;
        return lista;
    }

    public Rect? AreaSob(Point pontoTela)
    {
        foreach (var (hwnd, borda) in _janelas)
        {
            if (!borda.Contains(pontoTela)) { continue; }
            Rect melhor = borda;
            double melhorArea = borda.Width * borda.Height;
            foreach (var filho in Filhos(hwnd))
            {
                if (!filho.Contains(pontoTela)) { continue; }
                double area = filho.Width * filho.Height;
                // Ignores children of 400 or less (e.g. 20x20); on equal area the earlier one
                // wins.
                if (area < melhorArea && area > 400)
                {
                    melhor = filho;
                    melhorArea = area;
                }
            }
            // Stops at the first window containing the point, even if no child matched.
            return melhor;
        }
        return null;
    }
}
