/*
 * A settings window where the user records two separate global shortcuts and saves them. Each
 * shortcut box has a Campo that holds its own key, modifiers and listening flag. Clicking or
 * focusing a box puts it in listening mode and stops the other box. A key press then records the
 * combination. Saving checks that the two combinations differ and passes each one to the apply
 * callback in turn. The config is written and persisted only after every call succeeds. The
 * license line stays current through the Licenca.Mudou event while the window is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyteLor.Core.Util;
using WpfKey = System.Windows.Input.Key;
using WpfMods = System.Windows.Input.ModifierKeys;

namespace SyteLor.App;

/// <summary>
/// O painel de configuração, com dois atalhos separados: um para abrir o editor e outro para copiar direto. Trocar um não troca o outro.
/// </summary>
public partial class JanelaConfig : Window
{
    private static readonly SolidColorBrush Apagado = new(Color.FromRgb(0x2A, 0x3A, 0x4E));
    private static readonly SolidColorBrush Aceso = new(Color.FromRgb(0x3B, 0x82, 0xF6));

    private readonly Config _config;
    /// <summary>
    /// Receives the field number (1 or 2), the modifiers and the key, and returns false when the
    /// shortcut could not be reserved.
    /// </summary>
    private readonly Func<int, WpfMods, WpfKey, bool> _aplicar;
    private readonly Action _printar;
    private readonly Action _historico;
    private readonly Action _licenca;

    private readonly Campo[] _campos;

    /// <summary>
    /// BeginInvoke queues the update on the window's dispatcher, so it runs on the UI thread
    /// whichever thread raises Licenca.Mudou.
    /// </summary>
    private void MostrarLicenca() => Dispatcher.BeginInvoke(new Action(() =>
    {
        TxLicenca.Text = Licenca.Resumo;
        TxLicenca.Foreground = Licenca.PodeUsar ? new SolidColorBrush(Color.FromRgb(0xC9, 0xD4, 0xE3)) : new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
    }));

    public JanelaConfig(Config config, Func<int, WpfMods, WpfKey, bool> aplicar, Action printar, Action historico, Action licenca)
    {
        InitializeComponent();
        _config = config;
        _aplicar = aplicar;
        _printar = printar;
        _historico = historico;
        _licenca = licenca;

        // Order matters: Salvar reads index 0 as the editor shortcut and index 1 as the quick-copy
        // one. Numero is the value passed to _aplicar.
        _campos =
        [
            new Campo
            {
                Caixa = Caixa, Rotulo = TxAtalho, Dica = TxDica, Numero = 1,
                DicaParada = "Recorta, copia e abre a janela de seta, círculo e texto.",
                Tecla = config.TeclaWpf, Mods = config.ModsWpf,
            },
            new Campo
            {
                Caixa = CaixaRapida, Rotulo = TxAtalhoRapida, Dica = TxDicaRapida, Numero = 2,
                DicaParada = "Solta o mouse e já está copiado, sem abrir janela nenhuma. É só colar.",
                Tecla = config.TeclaRapidaWpf, Mods = config.ModsRapidaWpf,
            },
        ];

        foreach (var campo in _campos)
        {
            Mostrar(campo);
            campo.Caixa.MouseLeftButtonDown += (_, _) => Ouvir(campo);
            campo.Caixa.GotFocus += (_, _) => Ouvir(campo);
            campo.Caixa.LostFocus += (_, _) => Parar(campo);
            campo.Caixa.PreviewKeyDown += (_, e) => Capturar(campo, e);
        }
        CkInicio.IsChecked = Config.AbreComOWindows;
        TxPasta.Text = $"Os prints salvos vao para {AreaTransferencia.PastaPadrao()}";
        BtPrintar.Click += (_, _) => { Hide(); _printar(); };
        BtAnteriores.Click += (_, _) => _historico();
        BtFechar.Click += (_, _) => Close();
        FaixaSuporte.MouseLeftButtonUp += (_, _) => Suporte.Abrir();
        BtSalvar.Click += (_, _) => Salvar();
        FaixaLicenca.MouseLeftButtonUp += (_, _) => _licenca();

        MostrarLicenca();
        Licenca.Mudou += MostrarLicenca;
        // Unsubscribing on close keeps the static event from holding on to the closed window and
        // updating it.
        Closed += (_, _) => Licenca.Mudou -= MostrarLicenca;
        Loaded += (_, _) => Activate();
    }

    private static void Mostrar(Campo campo) => campo.Rotulo.Text = Config.Descrever(campo.Mods, campo.Tecla);

    private void Ouvir(Campo campo)
    {
        // Só um campo pode estar ouvindo ao mesmo tempo, senão a tecla serve para os dois.
        foreach (var outro in _campos)
        {
            if (!ReferenceEquals(outro, campo))
            {
                Parar(outro);
            }
        }
        campo.Ouvindo = true;
        campo.Caixa.Focus();
        campo.Caixa.BorderBrush = Aceso;
        campo.Rotulo.Text = "aperte a combinacao...";
        campo.Dica.Text = "Estou ouvindo. Ex.: Ctrl + PrintScreen, Ctrl + Shift + S, Alt + X.";
    }

    private void Parar(Campo campo)
    {
        // The early return keeps LostFocus on an idle box from overwriting the tip, such as the
        // "Guardado" text that Salvar sets.
        if (!campo.Ouvindo)
        {
            return;
        }
        campo.Ouvindo = false;
        campo.Caixa.BorderBrush = Apagado;
        campo.Dica.Text = campo.DicaParada;
        Mostrar(campo);
    }

    private void Capturar(Campo campo, KeyEventArgs e)
    {
        if (!campo.Ouvindo)
        {
            // Tentou digitar sem ter clicado: liga o campo e pronto.
            Ouvir(campo);
        }
        // The key is marked handled before the modifier check, so even a lone Shift or Ctrl is not
        // passed on to the window.
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+X
        // arrives as System with SystemKey X.
        var tecla = e.Key == WpfKey.System ? e.SystemKey : e.Key;

        // Modificador sozinho não é atalho nenhum.
        if (tecla is >= WpfKey.LeftShift and <= WpfKey.RightAlt or >= WpfKey.LWin and <= WpfKey.RWin)
        {
            return;
        }

        campo.Tecla = tecla;
        // Modifiers are read at the moment of the key press, so Ctrl+Shift+S stores Control|Shift
        // with key S.
        campo.Mods = Keyboard.Modifiers;
        campo.Ouvindo = false;
        campo.Caixa.BorderBrush = Apagado;
        campo.Dica.Text = campo.DicaParada;
        Mostrar(campo);

        // Letra sozinha aceitaria, mas aí o SyteLor rouba a tecla de todo mundo e vira inimigo do usuário.
        var arriscada = campo.Mods == WpfMods.None && tecla >= WpfKey.A && tecla <= WpfKey.Z;
        // The warning does not block anything: the lone letter is already stored. The empty string
        // hides the warning.
        Avisar(arriscada ? "Uma letra sozinha rouba a tecla de todos os programas. Junte Ctrl, Alt ou Shift." : "");
    }

    private void Avisar(string texto)
    {
        TxAviso.Text = texto;
        TxAviso.Visibility = string.IsNullOrEmpty(texto) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Salvar()
    {
        var editor = _campos[0];
        var rapida = _campos[1];
        // Both key and modifiers must match to be rejected, so Ctrl+S and Ctrl+Shift+S can
        // coexist.
        if (editor.Tecla == rapida.Tecla && editor.Mods == rapida.Mods)
        {
            Avisar("As duas teclas estão iguais. Uma delas precisa ser outra combinação.");
            return;
        }
        foreach (var campo in _campos)
        {
            // The config below is changed only after both calls return true. The loop stops at the
            // first refusal.
            if (!_aplicar(campo.Numero, campo.Mods, campo.Tecla))
            {
                Avisar($"A combinação {Config.Descrever(campo.Mods, campo.Tecla)} já é de outro programa e o Windows não deixou reservar. Escolha outra.");
                return;
            }
        }

        // Values are stored as enum names; combined modifiers become text such as "Control,
        // Shift".
        _config.Tecla = editor.Tecla.ToString();
        _config.Modificadores = editor.Mods.ToString();
        _config.TeclaRapida = rapida.Tecla.ToString();
        _config.ModificadoresRapida = rapida.Mods.ToString();
        _config.Salvar();
        Config.AbreComOWindows = CkInicio.IsChecked == true;
        Avisar("");
        TxDica.Text = $"Guardado. {_config.Descricao} abre com marcação.";
        TxDicaRapida.Text = $"Guardado. {_config.DescricaoRapida} copia direto.";
    }

    /// <summary>
    /// One instance per shortcut box. The UI references are fixed at creation, while the captured
    /// key, modifiers and listening flag change as the user types.
    /// </summary>
    private sealed class Campo
    {
        public required Border Caixa { get; init; }
        public required TextBlock Rotulo { get; init; }
        public required TextBlock Dica { get; init; }
        public required string DicaParada { get; init; }
        public required int Numero { get; init; }
        public WpfKey Tecla { get; set; }
        public WpfMods Mods { get; set; }
        public bool Ouvindo { get; set; }
    }
}
