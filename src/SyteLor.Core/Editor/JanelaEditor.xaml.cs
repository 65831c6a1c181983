/*
 * Hosts a single editor window that holds captured images as tabs and lets the user draw
 * annotations over the current one, then copy or save the flattened result. Static entry points
 * create the window once or add a tab to the existing one; tabs added before the window has loaded
 * only set the current document, and AoCarregar opens it afterwards. Mouse handlers on the Alcas
 * canvas create, select, move and resize annotations kept in the current document's Itens list,
 * while Arte shows the image and each item's visuals. Before each change Instantaneo pushes a
 * cloned copy of Itens onto that document's Desfazer stack, and after most changes Gravar persists
 * the document. Switching tabs first saves and clears the screen, then rebuilds it from the new
 * document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SyteLor.Core.Util;
using MediaColor = System.Windows.Media.Color;
using MediaImage = System.Windows.Controls.Image;
using MediaPoint = System.Windows.Point;

namespace SyteLor.Core.Editor;

/// <summary>
/// Janela de edicao dos prints: fita de abas + tela (zoom, setas, circulos, caixas, linhas, texto, caneta).
/// O print e mostrado no tamanho real; Ctrl+C, Ctrl+S e o botao Copiar devolvem a imagem marcada.
/// Sempre uma unica janela - o botao Editar de outro print vira uma aba nela.
/// </summary>
public partial class JanelaEditor : Window
{
    /// <summary>
    /// Maximum number of past captures CarregarHistorico asks Historico for when the window loads.
    /// </summary>
    private const int AbasDoHistorico = 12;

    /// <summary>
    /// The one open window; the static methods reuse it, and its Closed handler resets it to null.
    /// </summary>
    private static JanelaEditor? _aberta;
    /// <summary>
    /// Documents in tab order; the index here matches the position of the tab button in Abas.
    /// </summary>
    private readonly List<Documento> _docs = new();
    private readonly Dictionary<Documento, ToggleButton> _botoes = new();

    /// <summary>
    /// Document shown on screen; most handlers return early while it is null.
    /// </summary>
    private Documento? _atual;
    private Ferramenta _ferramenta = Ferramenta.Seta;
    private MediaColor _cor = MediaColor.FromRgb(225, 29, 72);
    private double _espessura = 4;
    private double _fonte = 22;
    /// <summary>
    /// Annotation with handles drawn; edits from the color buttons and sliders go to it.
    /// </summary>
    private Anotacao? _selecionado;
    /// <summary>
    /// Annotation being drawn by the current drag; it is set on mouse down and cleared on mouse up.
    /// </summary>
    private Anotacao? _criando;
    private bool _movendo;
    private MediaPoint _ultimoPonto;
    private Rect _areaInicial;
    private double _fonteInicial;
    /// <summary>
    /// Handle being dragged, or -1 for none: 0 to 7 are the box handles and 100 and 101 the
    /// endpoints of two-point items.
    /// </summary>
    private int _alcaAtiva = -1;
    /// <summary>
    /// Hit areas of the handles drawn last, in Arte coordinates; AlcaSob searches them.
    /// </summary>
    private readonly List<(int Indice, Rect Area)> _alcas = new();
    private TextBox? _editorTexto;
    private double _zoom = 1;
    /// <summary>
    /// Becomes true at the end of AoCarregar; before that Adicionar only records the document to
    /// show, since the canvases are not ready.
    /// </summary>
    private bool _pronto;
    /// <summary>
    /// Guards TrocarPara against re-entry while one switch is still saving and redrawing.
    /// </summary>
    private bool _trocandoAba;

    public JanelaEditor()
    {
        InitializeComponent();
        Loaded += AoCarregar;
        Closing += AoFechar;
    }

    /// <summary>Abre uma aba nova com o print (criando a janela na primeira vez) e coloca na frente.</summary>
    public static void Mostrar(BitmapSource imagem, DateTime quando)
    {
        // The document is built before the window check so both branches add the same object.
        var doc = Documento.Novo(imagem, quando);
        if (_aberta == null)
        {
            var j = new JanelaEditor();
            _aberta = j;
            // Clears the static slot only if it still points at this window, so a newer window is
            // never dropped by an older one's Closed event.
            j.Closed += (_, _) => { if (ReferenceEquals(_aberta, j)) _aberta = null; };
            // Runs before Show, so _pronto is still false and the document only becomes _atual;
            // AoCarregar then opens it.
            j.Adicionar(doc, true);
            j.Show();
        }
        else
        {
            _aberta.Adicionar(doc, true);
            if (_aberta.WindowState == WindowState.Minimized) _aberta.WindowState = WindowState.Normal;
            _aberta.Show();
        }
        _aberta.Activate();
    }

    /// <summary>Guarda o print na fita de abas sem mostrar a janela (e sem roubar o foco).</summary>
    public static void GuardarSemMostrar(BitmapSource imagem, DateTime quando)
    {
        var doc = Documento.Novo(imagem, quando);
        // With no open window the capture is not kept here at all.
        _aberta?.Adicionar(doc, false);
    }

    /// <summary>Abre a janela carregando os prints das ultimas sessoes. So usa o que ja existir.</summary>
    public static bool AbrirHistorico()
    {
        // Fails only when no window exists and Historico has no recent entry; an already open
        // window is always brought forward.
        if (_aberta == null && Historico.Recentes(1).Count == 0) return false;
        if (_aberta == null)
        {
            var j = new JanelaEditor();
            _aberta = j;
            j.Closed += (_, _) => { if (ReferenceEquals(_aberta, j)) _aberta = null; };
            j.Show();
        }
        else
        {
            if (_aberta.WindowState == WindowState.Minimized) _aberta.WindowState = WindowState.Normal;
            _aberta.Show();
        }
        _aberta.Activate();
        return true;
    }

    #region Inicio

    private void AoCarregar(object sender, RoutedEventArgs e)
    {
        LigarBotoes();
        AjustarJanela();

        Alcas.MouseLeftButtonDown += AlcasMouseDown;
        Alcas.MouseMove += AlcasMouseMove;
        Alcas.MouseLeftButtonUp += AlcasMouseUp;
        Rolagem.PreviewMouseWheel += RodaDoMouse;
        PreviewKeyDown += Teclado;
        // Refits the image whenever the window is resized, but only once loading has finished.
        SizeChanged += (_, _) => { if (_pronto) AjustarZoom(); };

        // Runs after the handlers are wired but before _pronto is set, so the history tabs it adds
        // do not trigger TrocarPara.
        CarregarHistorico();
        BtSeta.IsChecked = true;
        _pronto = true;
        if (_atual != null) AbrirNaTela(_atual);
        Activate();
    }

    /// <summary>Monta a fita com as ultimas sessoes do historico, saltando os arquivos que ja estao abertos.</summary>
    private void CarregarHistorico()
    {
        // Files already shown as tabs, compared without case, so a capture added before loading is
        // not loaded twice.
        var ja = _docs.Select(d => d.Arquivo).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pos = 0;
        // mais antigo na esquerda, assim a ultima selecionada vira a mais nova e fica na direita
        foreach (var arq in Historico.Recentes(AbasDoHistorico).AsEnumerable().Reverse())
        {
            if (ja.Contains(arq)) continue;
            var d = Documento.DoArquivo(arq);
            // Inserting at pos 0, 1, 2... keeps the history tabs in order and left of any tab
            // added earlier, whose position shifts right. DoArquivo returning null skips that
            // file.
            if (d != null) Adicionar(d, false, pos++);
        }
        // With no capture passed in, the newest history entry, now last in the list, becomes
        // current.
        if (_atual == null && _docs.Count > 0) _atual = _docs[^1];
        MarcarAbaAtual();
    }

    private void Adicionar(Documento doc, bool selecionar, int posicao = -1)
    {
        var bt = CriarAba(doc);
        // A negative or too large position appends at the end of both lists.
        if (posicao < 0 || posicao > _docs.Count)
        {
            _docs.Add(doc);
            Abas.Children.Add(bt);
        }
        else
        {
            _docs.Insert(posicao, doc);
            Abas.Children.Insert(posicao, bt);
        }
        _botoes[doc] = bt;
        // Trimming right after adding keeps the tab count bounded even when many captures arrive
        // while the window is hidden.
        AparaAbas();
        if (selecionar)
        {
            if (_pronto) TrocarPara(doc);
            else _atual = doc;
        }
    }

    private ToggleButton CriarAba(Documento doc)
    {
        var pecas = new StackPanel();
        var miniatura = new MediaImage
        {
            Source = doc.PrepararMiniatura(56, 38),
            Stretch = Stretch.Uniform,
            Width = 56,
            Height = 38,
            SnapsToDevicePixels = true
        };
        var fundoMini = new Border { Background = new SolidColorBrush(MediaColor.FromRgb(11, 17, 25)), CornerRadius = new CornerRadius(3), Child = miniatura };
        pecas.Children.Add(fundoMini);
        pecas.Children.Add(new TextBlock
        {
            Text = doc.Rotulo,
            Foreground = new SolidColorBrush(MediaColor.FromRgb(140, 160, 184)),
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0)
        });

        // Tooltip shows capture time and image pixel size.
        var bt = new ToggleButton { Style = (Style)FindResource("Aba"), Content = pecas, ToolTip = doc.Quando.ToString("dd/MM HH:mm:ss") + "  -  " + doc.Imagem.PixelWidth + " x " + doc.Imagem.PixelHeight };
        // A ToggleButton flips its own IsChecked when clicked; TrocarPara and MarcarAbaAtual reset
        // it so only the current tab stays checked.
        bt.Click += (_, _) => TrocarPara(doc);
        return bt;
    }

    /// <summary>Descarrega as abas mais antigas para nao acumular memoria.</summary>
    private void AparaAbas()
    {
        // Drops the leftmost tabs while more than 16 remain. It stops at the current document, so
        // the list can stay above 16 when that document is first.
        while (_docs.Count > 16)
        {
            var velho = _docs[0];
            if (velho == _atual) break;
            _docs.RemoveAt(0);
            if (_botoes.TryGetValue(velho, out var bt))
            {
                Abas.Children.Remove(bt);
                _botoes.Remove(velho);
            }
        }
    }

    private void MarcarAbaAtual()
    {
        // Checks exactly the button whose document is _atual, by reference.
        foreach (var (doc, bt) in _botoes) bt.IsChecked = ReferenceEquals(doc, _atual);
    }

    #endregion

    #region Documentos

    private void TrocarPara(Documento doc)
    {
        if (_trocandoAba) return;
        // Clicking the current tab toggled its button off; re-marking checks it again without
        // reloading.
        if (ReferenceEquals(doc, _atual))
        {
            MarcarAbaAtual();
            return;
        }
        _trocandoAba = true;
        try
        {
        // Saving and closing the text editor must come before LimparTela and the change of _atual,
        // which both use the old document.
        GuardarAtual();
        LimparTela();
        _atual = doc;
        AbrirNaTela(doc);
        }
        finally { _trocandoAba = false; }
    }

    private void GuardarAtual()
    {
        // Closes an open text box first so the typed text is stored in the annotation before
        // Gravar.
        if (_atual == null) return;
        FecharEdicaoTexto();
        _atual.Gravar();
    }

    /// <summary>Tira o print atual da tela (as marcacoes ficam em cada documento).</summary>
    private void LimparTela()
    {
        FecharEdicaoTexto();
        Selecionar(null);
        // Each item removes its own visuals while _atual still points to the old document; the
        // Clear calls then drop the image and anything left.
        if (_atual != null) foreach (var i in _atual.Itens) i.Remover(Arte);
        Arte.Children.Clear();
        Alcas.Children.Clear();
        _alcas.Clear();
    }

    private void AbrirNaTela(Documento doc)
    {
        var bmp = doc.Imagem;
        Title = "Print  " + bmp.PixelWidth + " x " + bmp.PixelHeight + "   -   " + doc.Rotulo;

        // Both canvases are sized in image pixels, so positions read through Arte are image
        // coordinates.
        Arte.Width = Alcas.Width = bmp.PixelWidth;
        Arte.Height = Alcas.Height = bmp.PixelHeight;

        // Not hit-testable so clicks go past the image.
        var img = new MediaImage { Source = bmp, Width = bmp.PixelWidth, Height = bmp.PixelHeight, IsHitTestVisible = false };
        Canvas.SetLeft(img, 0);
        Canvas.SetTop(img, 0);
        Arte.Children.Add(img);

        // Rebuilds the visuals of the annotations stored in the document.
        foreach (var item in doc.Itens) item.CriarOuAtualizar(Arte);

        MarcarAbaAtual();
        AjustarZoom();
        AtualizarInfo();
    }

    private void AoFechar(object? sender, CancelEventArgs e)
    {
        // guarda o ultimo estado de cada print
        GuardarAtual();
        // Saves every open document, not only the one on screen.
        foreach (var d in _docs) d.Gravar();
    }

    #endregion

    #region Ferramentas

    private void LigarBotoes()
    {
        // Pairs each tool button with its tool; the handlers below use this table to keep exactly
        // one button checked.
        var mapa = new[]
        {
            (BtSelecionar, Ferramenta.Selecionar), (BtSeta, Ferramenta.Seta), (BtElipse, Ferramenta.Elipse),
            (BtRetangulo, Ferramenta.Retangulo), (BtLinha, Ferramenta.Linha), (BtTexto, Ferramenta.Texto),
            (BtCaneta, Ferramenta.Caneta), (BtMarcador, Ferramenta.Marcador)
        };
        foreach (var (bt, f) in mapa)
        {
            bt.Checked += (_, _) =>
            {
                _ferramenta = f;
                // Unchecking the others fires their Unchecked handlers, which see this button
                // checked and leave it so.
                foreach (var (outro, _) in mapa) if (outro != bt) outro.IsChecked = false;
                // Any tool other than Selecionar drops the selection and its handles.
                if (f != Ferramenta.Selecionar) Selecionar(null);
                AtualizarInfo();
            };
            bt.Unchecked += (_, _) =>
            {
                // nenhuma ferramenta fica desmarcada
                if (!mapa.Any(m => m.Item1.IsChecked == true)) bt.IsChecked = true;
            };
        }

        foreach (var botao in Cores.Children.OfType<RadioButton>())
        {
            botao.Checked += (_, _) =>
            {
                // Color buttons carry their brush in Tag; a button without a SolidColorBrush is
                // ignored.
                if (botao.Tag is not SolidColorBrush pincel) return;
                _cor = pincel.Color;
                if (_selecionado != null)
                {
                    // The snapshot is taken before the color changes so Desfazer restores the old
                    // color.
                    Instantaneo();
                    _selecionado.Cor = _cor;
                    _selecionado.CriarOuAtualizar(Arte);
                    Gravar();
                }
            };
        }

        SlEspessura.ValueChanged += (_, ev) =>
        {
            // Slider values are rounded to whole units before use.
            _espessura = Math.Round(ev.NewValue);
            TxEspessura.Text = _espessura.ToString("0");
            // Thickness applies only to non-text items; text uses the font slider instead.
            if (_selecionado != null && _selecionado.Tipo != Ferramenta.Texto)
            {
                _selecionado.Espessura = _espessura;
                _selecionado.CriarOuAtualizar(Arte);
                DesenharAlcas();
                Gravar();
            }
        };
        SlFonte.ValueChanged += (_, ev) =>
        {
            _fonte = Math.Round(ev.NewValue);
            TxFonte.Text = _fonte.ToString("0");
            // Selecionar also sets this slider, so selecting a text item reapplies its own font
            // size and saves once.
            if (_selecionado != null && _selecionado.Tipo == Ferramenta.Texto)
            {
                _selecionado.Fonte = _fonte;
                _selecionado.CriarOuAtualizar(Arte);
                Gravar();
                // The handles are drawn later at Loaded priority, after the pending layout pass,
                // so they follow the resized text.
                Dispatcher.BeginInvoke(DesenharAlcas, System.Windows.Threading.DispatcherPriority.Loaded);
            }
        };

        BtDesfazer.Click += (_, _) => Desfazer();
        BtLimpar.Click += (_, _) => LimparTudo();
        BtApagar.Click += (_, _) => ApagarPrint();
        BtSalvar.Click += (_, _) => Salvar();
        BtCopiar.Click += (_, _) => CopiarEFechar();
    }

    #endregion

    #region Zoom e desenho

    private void AjustarJanela()
    {
        var area = SystemParameters.WorkArea;
        // Window is 92% of the work area, capped at 1180 by 820, and centered in it.
        Width = Math.Min(1180, area.Width * 0.92);
        Height = Math.Min(820, area.Height * 0.92);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }

    private void AjustarZoom()
    {
        if (_atual == null) return;
        // Space left in the scroll viewer after a 48-unit margin; below 60 in either direction the
        // layout is not ready, so the zoom is left alone.
        var cw = Rolagem.ActualWidth - 48;
        var ch = Rolagem.ActualHeight - 48;
        if (cw < 60 || ch < 60) return;
        // o print sai em pixels fisicos; esta tela e normalmente em DPI alto e ele ficaria do tamanho de uma miniatura, entao
        // nunca mostro menor que o tamanho real (1 pixel do print por pixel de tela)
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (dpi <= 0) dpi = 1;
        // Takes the smallest of the fit-to-width scale, the fit-to-height scale and 1/dpi.
        // Example: at DPI scale 1.5 with a 1000 by 700 viewer and a 1920 by 1080 image, 952/1920
        // is about 0.496, 652/1080 about 0.604 and 1/1.5 about 0.667, so the zoom is 0.496.
        var ideal = Math.Min(1 / dpi,
            Math.Min(cw / _atual.Imagem.PixelWidth, ch / _atual.Imagem.PixelHeight));
        AplicarZoom(ideal);
    }

    private void AplicarZoom(double valor)
    {
        // Zoom is clamped to 0.05 through 6 before use.
        _zoom = Math.Max(0.05, Math.Min(6, valor));
        Zoom.ScaleX = Zoom.ScaleY = _zoom;
        // Handles are drawn in canvas units, so their size changes with zoom and they are redrawn.
        DesenharAlcas();
        AtualizarInfo();
    }

    private void AtualizarInfo()
    {
        if (_atual == null) { TxInfo.Text = ""; return; }
        var escalaTela = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (escalaTela <= 0) escalaTela = 1;
        // Percent of physical pixels per image pixel: zoom 0.667 at DPI scale 1.5 shows 100%.
        var pct = (int)Math.Round(_zoom * escalaTela * 100);
        var ferramenta = _ferramenta switch
        {
            Ferramenta.Selecionar => "Mover / redimensionar",
            Ferramenta.Seta => "Seta",
            Ferramenta.Elipse => "Círculo",
            Ferramenta.Retangulo => "Caixa",
            Ferramenta.Linha => "Linha",
            Ferramenta.Texto => "Texto",
            Ferramenta.Caneta => "Caneta",
            _ => "Marca-texto"
        };
        // Tab number is the 1-based index of the current document in _docs.
        TxInfo.Text = _atual.Imagem.PixelWidth + " x " + _atual.Imagem.PixelHeight + " px  ·  " + pct + "%  ·  " + ferramenta
            + (_atual.Itens.Count > 0 ? "  ·  " + _atual.Itens.Count + " marcação(ões)" : "") + "  ·  aba " + (_docs.IndexOf(_atual) + 1) + " de " + _docs.Count;
    }

    private void Gravar() => _atual?.Gravar();

    #endregion

    #region Mouse na tela

    private void AlcasMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_atual == null) return;
        // Any open text box is closed and stored before a new click acts.
        FecharEdicaoTexto();
        var p = e.GetPosition(Arte);
        _ultimoPonto = p;
        // Capture keeps the move and release events coming to Alcas even when the pointer leaves
        // it during a drag.
        Alcas.CaptureMouse();

        if (_ferramenta == Ferramenta.Selecionar)
        {
            // Handles are tested before items, so a handle on top of another item wins.
            _alcaAtiva = AlcaSob(p);
            if (_alcaAtiva >= 0 && _selecionado != null)
            {
                Instantaneo();
                // The start area and font are kept so Redimensionar always works from the state
                // before the drag.
                _areaInicial = _selecionado.Area;
                _fonteInicial = _selecionado.Fonte;
                return;
            }
            var item = ItemSob(p);
            Selecionar(item);
            if (item != null)
            {
                Instantaneo();
                // The snapshot is taken once per press, so a whole drag undoes in one step.
                _movendo = true;
            }
            return;
        }

        if (_ferramenta == Ferramenta.Texto)
        {
            Instantaneo();
            var t = new Anotacao { Tipo = Ferramenta.Texto, P1 = p, P2 = p, Cor = _cor, Fonte = _fonte, Espessura = _espessura };
            _atual.Itens.Add(t);
            t.CriarOuAtualizar(Arte);
            Selecionar(t);
            // Released because this click does not start a drag; the text box opens after pending
            // Input work, once the new item exists.
            Alcas.ReleaseMouseCapture();
            // aguarda o item aparecer antes de abrir a caixa de digitacao
            Dispatcher.BeginInvoke(() => AbrirEdicaoTexto(t), System.Windows.Threading.DispatcherPriority.Input);
            return;
        }

        Instantaneo();
        _criando = new Anotacao { Tipo = _ferramenta, P1 = p, P2 = p, Cor = _cor, Espessura = _espessura, Fonte = _fonte };
        // Free-hand items start with the press point as their first stroke point.
        if (_criando.EhLivre) _criando.Tracos.Add(p);
        _atual.Itens.Add(_criando);
        _criando.CriarOuAtualizar(Arte);
    }

    private void AlcasMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(Arte);

        if (_criando != null)
        {
            if (_criando.EhLivre)
            {
                // A new stroke point is added only after the pointer moves more than 1.2 units
                // from the last one.
                if ((p - _criando.Tracos[^1]).Length > 1.2) _criando.Tracos.Add(p);
            }
            else
            {
                var fim = p;
                // Shift snaps the end point through Travar to horizontal, vertical or 45 degrees.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) fim = Travar(_criando.P1, p);
                _criando.P2 = fim;
            }
            _criando.CriarOuAtualizar(Arte);
            return;
        }

        // Resize and move also require the left button to be down.
        if (_alcaAtiva >= 0 && _selecionado != null && e.LeftButton == MouseButtonState.Pressed)
        {
            Redimensionar(_selecionado, _alcaAtiva, p);
            _selecionado.CriarOuAtualizar(Arte);
            DesenharAlcas();
            return;
        }

        if (_movendo && _selecionado != null && e.LeftButton == MouseButtonState.Pressed)
        {
            // Moves by the change since the last event, then stores the new point for the next
            // delta.
            _selecionado.Mover(p - _ultimoPonto);
            _ultimoPonto = p;
            _selecionado.CriarOuAtualizar(Arte);
            DesenharAlcas();
            return;
        }

        // With no drag running, the cursor only reflects what is under the pointer.
        if (_ferramenta == Ferramenta.Selecionar)
            Alcas.Cursor = AlcaSob(p) >= 0 ? Cursors.SizeAll : (ItemSob(p) != null ? Cursors.Hand : Cursors.Arrow);
        else
            Alcas.Cursor = Cursors.Cross;
    }

    private void AlcasMouseUp(object sender, MouseButtonEventArgs e)
    {
        Alcas.ReleaseMouseCapture();

        if (_criando != null && _atual != null)
        {
            // A free-hand item needs at least 2 points and a two-point item at least 5 units
            // between P1 and P2; otherwise the item is dropped.
            var vazio = _criando.EhLivre ? _criando.Tracos.Count < 2 : (_criando.P2 - _criando.P1).Length < 5;
            if (vazio)
            {
                // um clique so nao vira marcacao (e tira o "desfazer" correspondente)
                _criando.Remover(Arte);
                _atual.Itens.Remove(_criando);
                // Pops the snapshot taken on mouse down for this item, which is on top of the
                // stack.
                if (_atual.Desfazer.Count > 0) _atual.Desfazer.Pop();
            }
            _criando = null;
        }
        _movendo = false;
        _alcaAtiva = -1;
        DesenharAlcas();
        AtualizarInfo();
        // Every release saves the document, including plain selection clicks.
        Gravar();
    }

    private void RodaDoMouse(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        // Marked handled so Ctrl+wheel zooms instead of scrolling.
        e.Handled = true;
        // Each notch multiplies or divides the zoom by 1.15, and AplicarZoom clamps it.
        AplicarZoom(_zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15));
    }

    private static MediaPoint Travar(MediaPoint origem, MediaPoint p)
    {
        var dx = p.X - origem.X;
        var dy = p.Y - origem.Y;
        // Movement more than twice as long on one axis keeps only that axis. Example: origin (0,0)
        // and pointer (50,10) give (50,0).
        if (Math.Abs(dx) > Math.Abs(dy) * 2) return new MediaPoint(p.X, origem.Y);
        if (Math.Abs(dy) > Math.Abs(dx) * 2) return new MediaPoint(origem.X, p.Y);
        var lado = Math.Max(Math.Abs(dx), Math.Abs(dy));
        // Otherwise both offsets take the larger length with their own signs: pointer (30,20)
        // gives (30,30).
        return new MediaPoint(origem.X + Math.Sign(dx) * lado, origem.Y + Math.Sign(dy) * lado);
    }

    #endregion

    #region Selecao e alcas

    private void Selecionar(Anotacao? a)
    {
        _selecionado = a;
        if (a != null)
        {
            // Syncs the matching slider to the selected item; this fires the slider handler, which
            // writes the same value back.
            if (a.Tipo == Ferramenta.Texto) SlFonte.Value = a.Fonte;
            else SlEspessura.Value = a.Espessura;
        }
        DesenharAlcas();
    }

    /// <summary>Item de baixo para cima que o ponto caiu dentro (a faixa do trace conta ~8px de folga).</summary>
    private Anotacao? ItemSob(MediaPoint p)
    {
        if (_atual == null) return null;
        // Walks from the end of Itens, so the item added last, which is drawn on top, is found
        // first.
        for (var n = _atual.Itens.Count - 1; n >= 0; n--)
        {
            var a = _atual.Itens[n];
            if (Acerta(a, p)) return a;
        }
        return null;
    }

    private static bool Acerta(Anotacao a, MediaPoint p)
    {
        // Tolerance is the item's thickness, but at least 8 units.
        var folga = Math.Max(a.Espessura, 8);
        if (a.EhDoisPontos) return DistanciaSegmento(p, a.P1, a.P2) <= folga;
        if (a.EhLivre)
        {
            // A free-hand item with a single point has no segment and is never hit.
            for (var n = 1; n < a.Tracos.Count; n++)
                if (DistanciaSegmento(p, a.Tracos[n - 1], a.Tracos[n]) <= folga) return true;
            return false;
        }
        var area = a.Area;
        // Box-shaped items grow by half the tolerance on each side.
        area.Inflate(folga / 2, folga / 2);
        return area.Contains(p);
    }

    private static double DistanciaSegmento(MediaPoint p, MediaPoint a, MediaPoint b)
    {
        var v = b - a;
        var tam = v.LengthSquared;
        // A segment shorter than 0.1 units is treated as the point a.
        if (tam < 0.01) return (p - a).Length;
        // Projects p onto the segment and clamps t to 0..1. Example: a (0,0), b (10,0), p (15,3)
        // give t 1.5 clamped to 1, so the distance is from (10,0), about 5.83.
        var t = Math.Max(0, Math.Min(1, (p - a) * v / tam));
        return (p - (a + v * t)).Length;
    }

    private void DesenharAlcas()
    {
        // Removes only rectangles, so an open text box stays on Alcas.
        foreach (var velha in Alcas.Children.OfType<Rectangle>().ToList()) Alcas.Children.Remove(velha);
        _alcas.Clear();
        if (_selecionado == null) return;

        var lado = 9.0 / Math.Max(_zoom, 0.05);
        var grossura = 1.2 / Math.Max(_zoom, 0.05);

        var area = _selecionado.Area;
        var caixa = new Rectangle
        {
            Width = Math.Max(area.Width, 1),
            Height = Math.Max(area.Height, 1),
            Stroke = new SolidColorBrush(MediaColor.FromArgb(204, 59, 130, 246)),
            StrokeThickness = grossura,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            IsHitTestVisible = false
        };
        Canvas.SetLeft(caixa, area.X);
        Canvas.SetTop(caixa, area.Y);
        Alcas.Children.Add(caixa);

        // Two-point items get handles 100 and 101 on their endpoints; other items get eight
        // handles clockwise from top-left (0) to the middle of the left side (7).
        var pontos = _selecionado.EhDoisPontos
            ? new[] { (100, _selecionado.P1), (101, _selecionado.P2) }
            : new[]
            {
                (0, area.TopLeft), (1, new MediaPoint(area.X + area.Width / 2, area.Y)), (2, area.TopRight),
                (3, new MediaPoint(area.Right, area.Y + area.Height / 2)), (4, area.BottomRight),
                (5, new MediaPoint(area.X + area.Width / 2, area.Bottom)), (6, area.BottomLeft),
                (7, new MediaPoint(area.X, area.Y + area.Height / 2))
            };

        foreach (var (indice, ponto) in pontos)
        {
            var r = new Rect(ponto.X - lado / 2, ponto.Y - lado / 2, lado, lado);
            var quadrado = new Rectangle
            {
                Width = lado,
                Height = lado,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(MediaColor.FromRgb(59, 130, 246)),
                StrokeThickness = grossura,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(quadrado, r.X);
            Canvas.SetTop(quadrado, r.Y);
            Alcas.Children.Add(quadrado);
            _alcas.Add((indice, r));
        }
    }

    private int AlcaSob(MediaPoint p)
    {
        // Handle hit areas grow by 4 screen units scaled to canvas units; the first match in
        // drawing order is returned.
        var folga = 4.0 / Math.Max(_zoom, 0.05);
        foreach (var (indice, area) in _alcas)
        {
            var a = area;
            a.Inflate(folga, folga);
            if (a.Contains(p)) return indice;
        }
        return -1;
    }

    private void Redimensionar(Anotacao a, int alca, MediaPoint p)
    {
        // Endpoint handles move the endpoint straight to the pointer.
        if (alca == 100) { a.P1 = p; return; }
        if (alca == 101) { a.P2 = p; return; }

        // Starts from the area saved at mouse down, so each move event recomputes the whole resize
        // instead of adding to the last one.
        var b = _areaInicial;
        double esquerda = b.Left, topo = b.Top, direita = b.Right, baixo = b.Bottom;
        switch (alca)
        {
            case 0: esquerda = p.X; topo = p.Y; break;
            case 1: topo = p.Y; break;
            case 2: direita = p.X; topo = p.Y; break;
            case 3: direita = p.X; break;
            case 4: direita = p.X; baixo = p.Y; break;
            case 5: baixo = p.Y; break;
            case 6: esquerda = p.X; baixo = p.Y; break;
            case 7: esquerda = p.X; break;
        }
        // Min and max normalize the edges, so dragging past the opposite side flips the box
        // instead of giving a negative size.
        var nova = new Rect(new MediaPoint(Math.Min(esquerda, direita), Math.Min(topo, baixo)),
            new MediaPoint(Math.Max(esquerda, direita), Math.Max(topo, baixo)));
        // A result under 4 units in width or height is ignored and the item keeps its last size.
        if (nova.Width < 4 || nova.Height < 4) return;

        if (a.Tipo == Ferramenta.Texto)
        {
            // texto: arrastar um lado muda a largura da linha, as outras alcas trocam o tamanho da letra
            a.P1 = nova.TopLeft;
            // Font scales with height within 8 to 200: start height 30 and font 22 dragged to
            // height 45 give 33.
            if (alca == 3 || alca == 7) a.LarguraTexto = nova.Width;
            else if (_areaInicial.Height > 1) a.Fonte = Math.Max(8, Math.Min(200, _fonteInicial * (nova.Height / _areaInicial.Height)));
        }
        else if (a.EhLivre)
        {
            // Free-hand strokes are mapped from the old area to the new one.
            a.RedimensionarLivre(_areaInicial, nova);
        }
        else
        {
            a.P1 = nova.TopLeft;
            a.P2 = nova.BottomRight;
        }
    }

    #endregion

    #region Texto e desfazer

    /// <summary>Caixa de digitacao por cima do texto (some quando perde o foco / aperta Esc ou Enter / apaga o texto tudo).</summary>
    private void AbrirEdicaoTexto(Anotacao a)
    {
        // Only one text box at a time: any earlier box is stored first.
        FecharEdicaoTexto();
        var caixa = new TextBox
        {
            Text = a.Texto,
            FontSize = a.Fonte,
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(a.Cor),
            Background = new SolidColorBrush(MediaColor.FromArgb(64, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(MediaColor.FromRgb(59, 130, 246)),
            BorderThickness = new Thickness(1),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinWidth = Math.Max(a.LarguraTexto, 140),
            Padding = new Thickness(0),
            Tag = a
        };
        // Placed on Alcas at the item's P1, over the text it edits.
        Canvas.SetLeft(caixa, a.P1.X);
        Canvas.SetTop(caixa, a.P1.Y);
        Alcas.Children.Add(caixa);
        _editorTexto = caixa;

        var jaEntrou = false;
        // LostFocus closes the box only after it has had focus once, so the box is not closed
        // before the Loaded handler focuses it.
        caixa.GotFocus += (_, _) => jaEntrou = true;
        caixa.LostFocus += (_, _) => { if (jaEntrou) FecharEdicaoTexto(); };
        caixa.PreviewKeyDown += (_, ev) =>
        {
            if (ev.Key == Key.Escape)
            {
                ev.Handled = true;
                FecharEdicaoTexto();
            }
            else if (ev.Key == Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                ev.Handled = true;
                FecharEdicaoTexto();
            }
        };
        caixa.Loaded += (_, _) =>
        {
            caixa.Focus();
            Keyboard.Focus(caixa);
            // Caret goes after the existing text so typing continues it.
            caixa.CaretIndex = caixa.Text.Length;
        };
    }

    private void FecharEdicaoTexto()
    {
        if (_editorTexto == null) return;
        // The field is cleared before removing the box, so a LostFocus raised during removal
        // returns at the null check.
        var caixa = _editorTexto;
        _editorTexto = null;
        var a = (Anotacao)caixa.Tag;
        // Trailing line breaks are trimmed before storing.
        a.Texto = caixa.Text.TrimEnd('\r', '\n');
        Alcas.Children.Remove(caixa);
        // Empty or whitespace-only text deletes the annotation, and the selection if it pointed to
        // it.
        if (string.IsNullOrWhiteSpace(a.Texto))
        {
            a.Remover(Arte);
            _atual?.Itens.Remove(a);
            if (ReferenceEquals(_selecionado, a)) _selecionado = null;
        }
        else a.CriarOuAtualizar(Arte);
        Gravar();
        // Handles are redrawn after layout so they fit the new text size.
        Dispatcher.BeginInvoke(DesenharAlcas, System.Windows.Threading.DispatcherPriority.Loaded);
        AtualizarInfo();
    }

    /// <summary>Guarda o estado atual antes de uma mudanca (uma edicao so conta UM desfazer, mesmo arrastando).</summary>
    private void Instantaneo()
    {
        if (_atual == null) return;
        // Stores a list of Clonar copies, so later edits to the live items do not alter the
        // snapshot.
        _atual.Desfazer.Push(_atual.Itens.Select(i => i.Clonar()).ToList());
        if (_atual.Desfazer.Count > 60)
        {
            // Stack enumeration starts at the top, so Take(60) keeps the newest 60. Pushing them
            // back in reverse restores their order and drops the oldest, so 61 entries become 60.
            var guardados = _atual.Desfazer.Take(60).ToList();
            _atual.Desfazer.Clear();
            foreach (var grupo in guardados.AsEnumerable().Reverse().ToList()) _atual.Desfazer.Push(grupo);
        }
    }

    private void Desfazer()
    {
        if (_atual == null || _atual.Desfazer.Count == 0) return;
        // The whole item list is swapped for the popped snapshot, and the snapshot's items become
        // the live ones.
        var grupo = _atual.Desfazer.Pop();
        foreach (var i in _atual.Itens) i.Remover(Arte);
        _atual.Itens.Clear();
        _selecionado = null;
        foreach (var i in grupo)
        {
            _atual.Itens.Add(i);
            i.CriarOuAtualizar(Arte);
        }
        DesenharAlcas();
        AtualizarInfo();
        Gravar();
    }

    private void LimparTudo()
    {
        // Nothing is cleared, and no snapshot is taken, when the document has no items.
        if (_atual == null || _atual.Itens.Count == 0) return;
        Instantaneo();
        foreach (var i in _atual.Itens) i.Remover(Arte);
        _atual.Itens.Clear();
        _selecionado = null;
        DesenharAlcas();
        AtualizarInfo();
        Gravar();
    }

    private void Apagar()
    {
        if (_atual == null || _selecionado == null) return;
        Instantaneo();
        _selecionado.Remover(Arte);
        _atual.Itens.Remove(_selecionado);
        _selecionado = null;
        DesenharAlcas();
        AtualizarInfo();
        Gravar();
    }

    /// <summary>Apaga o print inteiro: sai da fita de abas e o arquivo é excluído.</summary>
    private void ApagarPrint()
    {
        if (_atual == null) return;
        // Default button is No; any answer but Yes leaves everything as is.
        if (MessageBox.Show(this, "Apagar este print do histórico? Ele sai da fita de abas e o arquivo é excluído.",
            "SyteLor", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        var doc = _atual;
        Historico.Apagar(doc.Arquivo);
        // Clears the screen while _atual still points at the deleted document, so its visuals are
        // removed.
        LimparTela();
        var pos = _docs.IndexOf(doc);
        _docs.Remove(doc);
        if (_botoes.TryGetValue(doc, out var bt))
        {
            Abas.Children.Remove(bt);
            _botoes.Remove(doc);
        }
        // Deleting the last tab closes the window.
        if (_docs.Count == 0)
        {
            _atual = null;
            Close();
        }
        else
        {
            // Opens the tab that slid into the deleted one's place, or the new last tab if it was
            // last.
            _atual = _docs[Math.Min(pos, _docs.Count - 1)];
            AbrirNaTela(_atual);
        }
    }

    #endregion

    #region Exportar / copiar

    /// <summary>Junta a imagem com as anotacoes no tamanho original do print (fechando texto aberto).</summary>
    public BitmapSource? Achatar()
    {
        if (_atual == null) return null;
        FecharEdicaoTexto();
        // Forces a layout pass so an item just updated by FecharEdicaoTexto is measured before
        // rendering.
        Arte.UpdateLayout();
        // Renders at 96 DPI so one canvas unit is one output pixel, matching the image's pixel
        // size.
        var render = new RenderTargetBitmap(_atual.Imagem.PixelWidth, _atual.Imagem.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        render.Render(Arte);
        // Frozen so the bitmap can no longer change and can be used from other threads.
        render.Freeze();
        return render;
    }

    private void CopiarEFechar()
    {
        var pronto = Achatar();
        if (pronto == null) return;
        // The window stays open when copying fails, so nothing is lost.
        if (!AreaTransferencia.Copiar(pronto))
        {
            MessageBox.Show(this, "Nao consegui usar a area de transferencia agora. Tente de novo.", "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Close();
    }

    private void Salvar()
    {
        var pronto = Achatar();
        if (pronto == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Imagem PNG (*.png)|*.png",
            InitialDirectory = AreaTransferencia.PastaPadrao(),
            FileName = "print-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-marcado.png"
        };
        if (dlg.ShowDialog(this) != true) return;
        AreaTransferencia.SalvarPng(pronto, dlg.FileName);
    }

    private void Teclado(object sender, KeyEventArgs e)
    {
        // While text is being edited, shortcuts such as Delete or Ctrl+Z would act on the canvas,
        // so they are skipped.
        if (_editorTexto != null) return; // a caixa de texto cuida do teclado
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (ctrl && e.Key == Key.C) { e.Handled = true; CopiarEFechar(); }
        else if (ctrl && e.Key == Key.S) { e.Handled = true; Salvar(); }
        else if (ctrl && e.Key == Key.Z) { e.Handled = true; Desfazer(); }
        else if (ctrl && e.Key == Key.Tab) { e.Handled = true; ProximaAba(1); }
        else if (e.Key == Key.Delete || e.Key == Key.Back) { e.Handled = true; Apagar(); }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Escape first drops the selection; a second Escape closes the window.
            if (_selecionado != null) Selecionar(null);
            else Close();
        }
    }

    private void ProximaAba(int passo)
    {
        // With fewer than two tabs there is nothing to switch to.
        if (_atual == null || _docs.Count < 2) return;
        var pos = _docs.IndexOf(_atual) + passo;
        // The index wraps at both ends: past the last tab it goes to the first, before the first
        // to the last.
        if (pos < 0) pos = _docs.Count - 1;
        if (pos >= _docs.Count) pos = 0;
        TrocarPara(_docs[pos]);
    }

    #endregion
}
