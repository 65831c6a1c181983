/*
 * Describes one mark drawn over an image: arrow, line, rectangle, ellipse, text, or a free stroke
 * made with Marcador or Caneta. Two-point shapes use P1 and P2, while free strokes keep their
 * points in Tracos. ParaArquivo and DoArquivo convert a mark to and from a flat AnotacaoSalva
 * record. CriarOuAtualizar keeps one WPF element per mark on a Canvas and reuses it while its kind
 * still fits. Mover and RedimensionarLivre change only the data, so CriarOuAtualizar must run
 * again to show the change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyteLor.Core.Util;

namespace SyteLor.Core.Editor;

/// <summary>Uma marcação sobre uma foto (ou documento).</summary>
public sealed class Anotacao
{
    public Ferramenta Tipo { get; set; }
    /// <summary>Início da seta / canto de origem / início do texto.</summary>
    public Point P1 { get; set; }
    /// <summary>Ponta da seta / canto oposto / fim da linha.</summary>
    public Point P2 { get; set; }
    public Color Cor { get; set; } = Colors.Red;
    public double Espessura { get; set; } = 4;
    public string Texto { get; set; } = "";
    public double Fonte { get; set; } = 22;
    /// <summary>
    /// Values of 10 or less leave the text width automatic.
    /// </summary>
    public double LarguraTexto { get; set; }
    public List<Point> Tracos { get; } = new();

    /// <summary>Elemento visual guardado no canvas (para atualizar/remover depois).</summary>
    public FrameworkElement? Elemento { get; private set; }

    public bool EhDoisPontos => Tipo is Ferramenta.Seta or Ferramenta.Linha;
    public bool EhLivre => Tipo is Ferramenta.Marcador or Ferramenta.Caneta;

    public Rect Area
    {
        get
        {
            // Free strokes are bounded by their extreme points; with no points the P1/P2 rectangle
            // is used.
            if (EhLivre && Tracos.Count > 0)
            {
                var minX = Tracos.Min(p => p.X); var minY = Tracos.Min(p => p.Y);
                var maxX = Tracos.Max(p => p.X); var maxY = Tracos.Max(p => p.Y);
                return new Rect(new Point(minX, minY), new Point(maxX, maxY));
            }
            // ActualWidth is 0 before layout, so the text area is never smaller than 10x10.
            if (Tipo == Ferramenta.Texto && Elemento != null)
                return new Rect(P1, new Size(Math.Max(Elemento.ActualWidth, 10), Math.Max(Elemento.ActualHeight, 10)));
            // Rect normalises the two corners, so P2 may lie above or left of P1.
            return new Rect(P1, P2);
        }
    }

    /// <summary>
    /// Points are flattened into x,y pairs: (3,4),(5,6) becomes [3,4,5,6].
    /// </summary>
    public AnotacaoSalva ParaArquivo() => new AnotacaoSalva
    {
        Tipo = Tipo.ToString(),
        P1X = P1.X, P1Y = P1.Y,
        P2X = P2.X, P2Y = P2.Y,
        Cor = Cor.ToString(),
        Espessura = Espessura,
        Texto = Texto,
        Fonte = Fonte,
        LarguraTexto = LarguraTexto,
        Tracos = Tracos.SelectMany(p => new[] { p.X, p.Y }).ToArray(),
    };

    public static Anotacao DoArquivo(AnotacaoSalva s)
    {
        var a = new Anotacao
        {
            Tipo = Enum.TryParse<Ferramenta>(s.Tipo, out var t) ? t : Ferramenta.Seta,
            P1 = new Point(s.P1X, s.P1Y),
            P2 = new Point(s.P2X, s.P2Y),
            Espessura = s.Espessura,
            Texto = s.Texto,
            Fonte = s.Fonte,
            LarguraTexto = s.LarguraTexto,
        };
        // Any failure converting the colour string leaves the default red.
        try { a.Cor = (Color)ColorConverter.ConvertFromString(s.Cor); }
        catch (Exception) { }
        // An odd trailing value has no partner and is skipped.
        for (int i = 0; i + 1 < s.Tracos.Length; i += 2)
            a.Tracos.Add(new Point(s.Tracos[i], s.Tracos[i + 1]));
        return a;
    }

    /// <summary>
    /// Elemento is not copied, so the clone has nothing on screen until CriarOuAtualizar runs.
    /// </summary>
    public Anotacao Clonar()
    {
        var c = new Anotacao
        {
            Tipo = Tipo, P1 = P1, P2 = P2, Cor = Cor, Espessura = Espessura,
            Texto = Texto, Fonte = Fonte, LarguraTexto = LarguraTexto,
        };
        // Point is a struct, so the clone gets its own values and moving it leaves the original
        // unchanged.
        c.Tracos.AddRange(Tracos);
        return c;
    }

    public void Mover(Vector d)
    {
        P1 += d;
        P2 += d;
        // Each Point must be written back because changing a struct copy would be lost.
        for (int i = 0; i < Tracos.Count; i++) Tracos[i] = Tracos[i] + d;
    }

    public void RedimensionarLivre(Rect antiga, Rect nova)
    {
        // Sides under 1 unit would give huge or infinite scales, so resizing is skipped.
        if (antiga.Width < 1 || antiga.Height < 1) return;
        double sx = nova.Width / antiga.Width;
        double sy = nova.Height / antiga.Height;
        for (int i = 0; i < Tracos.Count; i++)
            Tracos[i] = new Point(nova.X + (Tracos[i].X - antiga.X) * sx, nova.Y + (Tracos[i].Y - antiga.Y) * sy);
        P1 = nova.TopLeft;
        P2 = nova.BottomRight;
    }

    /// <summary>Cria ou atualiza o elemento visual correspondente a esta marcação.</summary>
    public FrameworkElement CriarOuAtualizar(Canvas destino)
    {
        if (Tipo == Ferramenta.Texto)
        {
            // If the element is missing or is a Path left by another type, a new TextBlock
            // replaces it.
            if (Elemento is not TextBlock tb)
            {
                // Hit testing is off so mouse input passes through to the canvas below.
                tb = new TextBlock { TextWrapping = TextWrapping.Wrap, IsHitTestVisible = false };
                Trocar(destino, tb);
            }
            tb.Text = string.IsNullOrEmpty(Texto) ? " " : Texto;
            tb.FontSize = Fonte;
            tb.FontFamily = new FontFamily("Segoe UI");
            tb.FontWeight = FontWeights.SemiBold;
            tb.Foreground = new SolidColorBrush(Cor);
            // NaN lets the TextBlock size itself to its text.
            tb.Width = LarguraTexto > 10 ? LarguraTexto : double.NaN;
            Canvas.SetLeft(tb, P1.X); Canvas.SetTop(tb, P1.Y);
            return tb;
        }

        if (Elemento is not System.Windows.Shapes.Path path)
        {
            path = new System.Windows.Shapes.Path { IsHitTestVisible = false };
            Trocar(destino, path);
        }

        var pincel = new SolidColorBrush(Cor);
        // The highlighter is drawn at 35% opacity and, below, four times as thick: Espessura 4
        // gives 16.
        if (Tipo == Ferramenta.Marcador) pincel.Opacity = 0.35;

        if (Tipo == Ferramenta.Seta)
        {
            // The arrow is a filled outline, so it has a fill but no stroke.
            path.Fill = pincel;
            path.Stroke = null;
            path.Data = GeometriaSeta();
        }
        else
        {
            path.Fill = null;
            path.Stroke = pincel;
            path.StrokeThickness = Tipo == Ferramenta.Marcador ? Espessura * 4 : Espessura;
            path.StrokeStartLineCap = PenLineCap.Round;
            path.StrokeEndLineCap = PenLineCap.Round;
            path.StrokeLineJoin = PenLineJoin.Round;
            // Retangulo and Elipse use the normalised Area; Marcador and Caneta fall to the
            // polyline.
            path.Data = Tipo switch
            {
                Ferramenta.Retangulo => new RectangleGeometry(Area),
                Ferramenta.Elipse => new EllipseGeometry(Area),
                Ferramenta.Linha => new LineGeometry(P1, P2),
                _ => GeometriaLivre(),
            };
        }
        // Geometry is already in canvas coordinates, so the Path sits at the origin.
        Canvas.SetLeft(path, 0); Canvas.SetTop(path, 0);
        return path;
    }

    private void Trocar(Canvas destino, FrameworkElement novo)
    {
        // The old element is removed before adding the new one, so a mark never leaves two
        // elements on the canvas.
        if (Elemento != null) destino.Children.Remove(Elemento);
        Elemento = novo;
        destino.Children.Add(novo);
    }

    public void Remover(Canvas destino)
    {
        if (Elemento != null) destino.Children.Remove(Elemento);
        Elemento = null;
    }

    // ---- geometrias ----
    private Geometry GeometriaLivre()
    {
        var g = new StreamGeometry();
        // With fewer than two points the geometry stays empty, so a single click draws nothing.
        if (Tracos.Count < 2) return g;
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(Tracos[0], isFilled: false, isClosed: false);
            ctx.PolyLineTo(Tracos.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }
        g.Freeze();
        return g;
    }

    /// <summary>Seta de contorno preenchido: da origem (P1) até à ponta (P2).</summary>
    private Geometry GeometriaSeta()
    {
        var dir = P2 - P1;
        var comp = dir.Length;
        var g = new StreamGeometry();
        // Arrows shorter than 2 units give an empty geometry.
        if (comp < 2) return g;
        dir.Normalize();
        var perp = new Vector(-dir.Y, dir.X);
        double haste = Math.Max(Espessura, 2) / 2;
        // Espessura 4 and length 100 give a shaft half-width of 2, a head of min(45, 18) = 18 and
        // a half-width of 8.8; short arrows keep the head within 45% of the length.
        double cabeca = Math.Min(comp * 0.45, Math.Max(Espessura * 4.5, 14));
        double largura = Math.Max(Espessura * 2.2, 8);
        var baseCabeca = P2 - dir * cabeca;

        // The outline runs up one side of the shaft, out to a barb, to the tip, to the other barb
        // and back down the shaft.
        var pontos = new List<Point>
        {
            P1 + perp * haste,
            baseCabeca + perp * haste,
            baseCabeca + perp * largura,
            P2,
            baseCabeca - perp * largura,
            baseCabeca - perp * haste,
            P1 - perp * haste,
        };
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(pontos[0], isFilled: true, isClosed: true);
            ctx.PolyLineTo(pontos.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }
        g.Freeze();
        return g;
    }
}
