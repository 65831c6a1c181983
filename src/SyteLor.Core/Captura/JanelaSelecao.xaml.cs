using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace SyteLor.Core.Captura;

/// <summary>
/// A tela congelada, escurecida, por cima de todos os monitores. Passando o mouse, contorna
/// a janela ou o controle sob o cursor; um clique fica com ele, arrastar marca a área.
/// Esc ou o botão direito desistem. Tudo em pixels físicos da tela.
/// </summary>
public partial class JanelaSelecao : Window
{
    private readonly DetectorAreas _detector;
    private Point? _inicio;
    private Rect? _escolhida;

    private JanelaSelecao(FotoTela foto)
    {
        InitializeComponent();
        Foto.Source = foto.Imagem;
        // The window is placed in DIPs over the whole virtual screen, so it spans every monitor.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        // EnsureHandle creates the HWND now, before ShowDialog, so it can be passed to the
        // detector.
        _detector = new DetectorAreas(new Rect(foto.OrigemX, foto.OrigemY, foto.Largura, foto.Altura),
            new WindowInteropHelper(this).EnsureHandle());

        MouseMove += (_, e) => Contornar(Area(NaTela(e)));
        MouseLeftButtonDown += (_, e) => { _inicio = NaTela(e); CaptureMouse(); };
        MouseLeftButtonUp += (_, e) =>
        {
            ReleaseMouseCapture();
            _escolhida = Area(NaTela(e));
            _inicio = null;
            // With nothing under the cursor and no drag, the window stays open.
            if (_escolhida != null) Close();
        };
        MouseRightButtonUp += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Loaded += (_, _) => Activate();
    }

    /// <summary>A área escolhida, em pixels físicos da tela; null se desistiu.</summary>
    public static Rect? Escolher(FotoTela foto)
    {
        var janela = new JanelaSelecao(foto);
        janela.ShowDialog();
        return janela._escolhida;
    }

    /// <summary>
    /// PointToScreen returns physical screen pixels, the same units as the photo origin and the
    /// detector.
    /// </summary>
    private Point NaTela(MouseEventArgs e) => PointToScreen(e.GetPosition(this));

    // Arrastando, o retangulo do arraste; parado ou num clique, a janela/controle sob o cursor
    private Rect? Area(Point p)
    {
        // A move of 4 pixels or less on both axes counts as a click. Beyond that it becomes a drag
        // rectangle.
        if (_inicio is { } inicio && (Math.Abs(p.X - inicio.X) > 4 || Math.Abs(p.Y - inicio.Y) > 4))
            return new Rect(inicio, p);
        return _detector.AreaSob(p);
    }

    private void Contornar(Rect? area)
    {
        if (area is not { } r)
        {
            Moldura.Visibility = Visibility.Collapsed;
            return;
        }
        // Converts the physical corners back into window units, so Moldura lines up on the Canvas
        // even when DPI is scaled.
        var a = PointFromScreen(r.TopLeft);
        var b = PointFromScreen(r.BottomRight);
        Canvas.SetLeft(Moldura, a.X);
        Canvas.SetTop(Moldura, a.Y);
        Moldura.Width = b.X - a.X;
        Moldura.Height = b.Y - a.Y;
        Moldura.Visibility = Visibility.Visible;
    }
}
