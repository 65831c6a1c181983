/*
 * Runs a single-instance tray application: the first process holds a named mutex and listens on a
 * named event, and any later launch sets that event so the running copy shows its window, then
 * exits. Startup loads the saved Config and routes hotkey and capture-service notifications to
 * tray balloons. It then builds the tray icon, registers both hotkeys and starts two timers that
 * re-check and recount the license. Each path that opens the settings window, history or a capture
 * first checks Licenca.PodeUsar and shows the license window when it is false. Config keeps the
 * chosen key combinations as enum-name strings, saves them as JSON in the user's application data
 * folder and turns start-with-Windows on or off through the per-user Run registry key.
 */
using System.Windows;
using System.Windows.Input;
using SyteLor.Core;
using SyteLor.Core.Captura;
using SyteLor.Core.Editor;
using SyteLor.Core.Util;

namespace SyteLor.App;

public partial class App : Application
{
    /// <summary>
    /// Named mutex that every launch tries to create; only the process that creates it first keeps
    /// running.
    /// </summary>
    private const string NomeInstancia = "SyteLor.InstanciaUnica";
    /// <summary>
    /// Named auto-reset event that a second launch sets to ask the running copy to show its window.
    /// </summary>
    private const string NomeChamado = "SyteLor.AbrirJanela";

    /// <summary>
    /// Static, so it holds the single-instance claim for the whole process until OnExit disposes
    /// it.
    /// </summary>
    private static System.Threading.Mutex? _instancia;
    private System.Threading.EventWaitHandle? _chamado;
    private System.Threading.RegisteredWaitHandle? _escuta;
    private TeclaAtalho? _atalho;
    private System.Windows.Forms.NotifyIcon? _bandeja;
    private JanelaConfig? _janela;
    private JanelaLicenca? _janelaLicenca;

    private Config _config = new();
    /// <summary>
    /// Online license check every six hours; the tick handler is an async lambda, so the UI thread
    /// keeps running while Conferir is awaited.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _conferirLicenca = new()
    {
        Interval = TimeSpan.FromHours(6)
    };

    // Conta os dias do teste de minuto em minuto para cobrar a compra na hora certa
    private readonly System.Windows.Threading.DispatcherTimer _contador = new()
    {
        Interval = TimeSpan.FromMinutes(1)
    };

    /// <summary>
    /// Whether use was allowed at the previous minute tick, so the block is shown once, on the
    /// change from allowed to blocked, and not every minute.
    /// </summary>
    private bool _podiaUsar = true;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // With initiallyOwned true, primeira comes back false when another process already created
        // the mutex, which marks this launch as a duplicate.
        _instancia = new System.Threading.Mutex(true, NomeInstancia, out var primeira);
        if (!primeira)
        {
            // Ja tem um aberto: pede para ele mostrar a janela e sai
            try
            {
                // TryOpenExisting never creates the event; if the first instance has not made it
                // yet, nothing is signaled and this copy still quits. Errors are swallowed because
                // the duplicate exits either way.
                if (System.Threading.EventWaitHandle.TryOpenExisting(NomeChamado, out var chamado))
                {
                    chamado.Set();
                    chamado.Dispose();
                }
            }
            catch (Exception) { }
            Shutdown();
            return;
        }

        // Config must be loaded before the hotkeys are registered and the tray text is built,
        // since both read it.
        _config = Config.Carregar();
        Log.Escrever("abrindo");
        _atalho = new TeclaAtalho();
        _atalho.Acionada += Acionado;
        ServicoPrint.Falhou += ex => Avisar($"Nao consegui printar: {ex.Message}");
        ServicoPrint.Copiou += () => Avisar("Copiado. E so colar.");
        MontarBandeja();
        // Runs after MontarBandeja so that the tray text and balloon set by RegistrarAtalho have
        // an icon to appear on.
        RegistrarAtalho(true);
        EscutarChamado();

        _conferirLicenca.Tick += async (_, _) => await Licenca.Conferir();
        _conferirLicenca.Start();
        // Marshaled through the Dispatcher so the tray text is updated on the UI thread, whichever
        // thread raises Mudou.
        Licenca.Mudou += () => Dispatcher.BeginInvoke(new Action(AtualizarBandeja));
        _contador.Tick += (_, _) =>
        {
            // Recounting every minute lets a trial that ends while the app is open take effect
            // within about a minute; on the allowed-to-blocked change the settings window is
            // closed and the license window opened with the reason.
            Licenca.Recontar();
            if (_podiaUsar && !Licenca.PodeUsar)
            {
                _janela?.Close();
                AbrirLicenca(MotivoBloqueio());
            }
            _podiaUsar = Licenca.PodeUsar;
        };
        _contador.Start();

        // --oculto, which the Run registry entry passes, keeps the window closed; any --print...
        // or --area= argument also keeps it closed, so a command-line capture does not pop the
        // settings window.
        var oculto = e.Args.Any(a => a.Equals("--oculto", StringComparison.OrdinalIgnoreCase));
        var porComando = e.Args.Any(a => a.StartsWith("--print", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("--area=", StringComparison.OrdinalIgnoreCase));

        Dispatcher.BeginInvoke(new Action(async () =>
        {
            // Waits at most 4000 ms for the license check; if it is slower, for example when
            // offline, the decisions below use whatever state Licenca already holds.
            await Task.WhenAny(Licenca.Conferir(), Task.Delay(4000));
            _podiaUsar = Licenca.PodeUsar;
            if (Licenca.PodeUsar && !oculto && !porComando)
            {
                AbrirJanela();
            }
            // Blocked shows the license window; allowed but unlicensed, as in a trial, shows a
            // balloon with the summary.
            if (!Licenca.PodeUsar)
            {
                AbrirLicenca(MotivoBloqueio());
            }
            else if (!Licenca.Licenciado)
            {
                Avisar($"{Licenca.Resumo}. Para comprar, clique em Licença.");
            }
        }));

        // Captures are queued at ApplicationIdle so they run after startup work; "--print-rapido"
        // is matched exactly and checked first, so it fires the quick capture (2) and not the full
        // one.
        if (e.Args.Any(a => a.Equals("--print-rapido", StringComparison.OrdinalIgnoreCase)))
        {
            Dispatcher.BeginInvoke(new Action(() => Acionado(2)),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        else if (e.Args.Any(a => a.Equals("--print", StringComparison.OrdinalIgnoreCase)))
        {
            Dispatcher.BeginInvoke(new Action(Disparar),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // For "--area=10,20,300,200", area[7..] drops the seven-character prefix and AbrirDireto
        // receives "10,20,300,200".
        var area = e.Args.FirstOrDefault(a => a.StartsWith("--area=", StringComparison.OrdinalIgnoreCase));
        if (area != null)
        {
            Dispatcher.BeginInvoke(new Action(() => AbrirDireto(area[7..])),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }

    private void EscutarChamado()
    {
        // Auto-reset, so each Set from a second launch releases one wait and the event resets
        // itself.
        _chamado = new System.Threading.EventWaitHandle(
            false, System.Threading.EventResetMode.AutoReset, NomeChamado);
        // Timeout -1 waits with no limit and executeOnlyOnce false keeps the registration alive,
        // so every later launch opens the window again; the callback runs on a thread-pool thread,
        // hence BeginInvoke onto the UI thread.
        _escuta = System.Threading.ThreadPool.RegisterWaitForSingleObject(
            _chamado, (_, _) => Dispatcher.BeginInvoke(AbrirJanela), null, -1, false);
    }

    private void AbrirJanela()
    {
        if (!Licenca.PodeUsar)
        {
            AbrirLicenca(MotivoBloqueio());
            return;
        }
        // Only one settings window at a time: Closed clears the field so the next call builds a
        // new one, while an existing one is shown and restored from minimized.
        if (_janela == null)
        {
            _janela = new JanelaConfig(_config, TrocarAtalho, Disparar, AbrirHistorico,
                () => AbrirLicenca(null));
            _janela.Closed += (_, _) => _janela = null;
            _janela.Show();
        }
        else
        {
            _janela.Show();
            if (_janela.WindowState == WindowState.Minimized)
            {
                _janela.WindowState = WindowState.Normal;
            }
        }
        _janela.Activate();
        // Turning Topmost on and then off brings the window above other programs without leaving
        // it always on top.
        _janela.Topmost = true;
        _janela.Topmost = false;
        _janela.Focus();
    }

    // A janela da licenca: aberta na hora que precisa, trazida para a frente de tudo
    private void AbrirLicenca(string? aviso)
    {
        // An aviso passed while the window is already open is not applied, because only the
        // constructor receives it.
        if (_janelaLicenca == null)
        {
            _janelaLicenca = new JanelaLicenca(aviso);
            _janelaLicenca.Closed += (_, _) => _janelaLicenca = null;
            _janelaLicenca.Show();
        }
        else
        {
            _janelaLicenca.Show();
            if (_janelaLicenca.WindowState == WindowState.Minimized)
            {
                _janelaLicenca.WindowState = WindowState.Normal;
            }
        }
        _janelaLicenca.Activate();
        _janelaLicenca.Topmost = true;
        _janelaLicenca.Topmost = false;
    }

    // Troca o atalho na hora. Se a tecla nova ja for de outro programa,
    // deixa a que tinha - assim ninguem fica sem atalho.
    private bool TrocarAtalho(int numero, ModifierKeys mods, Key tecla)
    {
        if (_atalho == null)
        {
            return false;
        }
        // On failure the slot is registered again with the combination still stored in _config, so
        // the old key keeps working; this method does not write the new keys into _config itself.
        if (!_atalho.Registrar(numero, mods, tecla))
        {
            if (numero == 2)
            {
                _atalho.Registrar(2, _config.ModsRapidaWpf, _config.TeclaRapidaWpf);
            }
            else
            {
                _atalho.Registrar(1, _config.ModsWpf, _config.TeclaWpf);
            }
            return false;
        }
        Log.Escrever($"atalho {numero} trocado para: {Config.Descrever(mods, tecla)}");
        AtualizarBandeja();
        return true;
    }

    // O texto do icone na bandeja precisa caber - o Windows corta depois de 63 letras.
    // Sem licenca, a bandeja mostra o estado de licenca em vez do atalho.
    private void AtualizarBandeja()
    {
        if (_bandeja == null)
        {
            return;
        }
        // Licensed example with the defaults: "SyteLor  -  Ctrl + PrintScreen / Ctrl + Shift +
        // PrintScreen" is 59 characters and fits; longer text is cut to its first 63 characters
        // below.
        var texto = Licenca.Licenciado
            ? $"SyteLor  -  {_config.Descricao} / {_config.DescricaoRapida}"
            : $"SyteLor  -  {Licenca.Resumo}";
        _bandeja.Text = texto.Length <= 63 ? texto : texto[..63];
    }

    // O porque de o editor nao abrir, na linguagem de quem esta usando
    private static string MotivoBloqueio()
    {
        // The order of the checks decides which reason wins: a clock set back, then a key
        // activated on another computer, then trial never started versus trial ended.
        if (Licenca.RelogioAtrasado)
        {
            return "O relógio do computador está atrasado. Acerte a data e a hora e abra de novo.";
        }
        if (Licenca.DerrubadaPorOutro)
        {
            return "Sua chave foi ativada em outro computador. Para usar aqui, cole a chave de novo (isso desliga o outro).";
        }
        return Licenca.SemTeste
            ? "Para começar o teste grátis, o SyteLor precisa de internet uma vez."
            : "O teste grátis de 7 dias acabou. Para continuar usando, compre a licença.";
    }

    private void Acionado(int numero)
    {
        Log.Escrever($"disparou {numero}");
        // Checked on every trigger, so a hotkey pressed after the license lapsed opens the license
        // window instead of capturing.
        if (!Licenca.PodeUsar)
        {
            // A data pode ter virado falta de licenca com o programa aberto
            Dispatcher.Invoke(() => AbrirLicenca(MotivoBloqueio()));
            return;
        }
        // Licenca de verdade conferida na hora de printar, pra desligar rapido
        // no fim da assinatura.
        if (Licenca.Licenciado && DateTime.Now - Licenca.UltimaConferencia > TimeSpan.FromMinutes(30))
        {
            _ = Licenca.Conferir();
        }
        // 2 is the quick capture; any other number takes the full capture path.
        if (numero == 2)
        {
            Dispatcher.Invoke(ServicoPrint.DispararRapido);
            return;
        }
        Dispatcher.Invoke(ServicoPrint.Disparar);
    }

    private void MontarBandeja()
    {
        // The tray menu is WinForms, so most handlers go through the WPF Dispatcher before
        // touching windows.
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Abrir o SyteLor",
            null, (_, _) => Dispatcher.Invoke(AbrirJanela));
        menu.Items.Add("Printar agora", null, (_, _) => Disparar());
        menu.Items.Add("Prints anteriores",
            null, (_, _) => Dispatcher.Invoke(AbrirHistorico));
        menu.Items.Add("Licença", null, (_, _) => Dispatcher.Invoke(() => AbrirLicenca(null)));
        // Opened through the shell, so the folder appears in the default file browser.
        menu.Items.Add("Abrir a pasta dos prints", null,
            (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = AreaTransferencia.PastaPadrao(),
                UseShellExecute = true
            }));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => Encerrar());

        _bandeja = new System.Windows.Forms.NotifyIcon
        {
            Icon = IconeDoPrograma(),
            Visible = true,
            Text = "SyteLor",
            ContextMenuStrip = menu
        };
        _bandeja.DoubleClick += (_, _) => Dispatcher.Invoke(AbrirJanela);
    }

    // O proprio icone do programa, pro logo ficar igual ao do atalho na area de trabalho
    private static System.Drawing.Icon IconeDoPrograma()
    {
        // Any failure reading the executable's icon falls back to the generic system application
        // icon.
        try
        {
            var exe = Environment.ProcessPath;
            if (exe != null)
            {
                var icone = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                if (icone != null)
                {
                    return icone;
                }
            }
        }
        catch (Exception) { }
        return System.Drawing.SystemIcons.Application;
    }

    private void Disparar()
    {
        // The full capture uses hotkey slot 1.
        Acionado(1);
    }

    // A janela dos prints guardados
    private void AbrirHistorico()
    {
        if (!Licenca.PodeUsar)
        {
            AbrirLicenca(MotivoBloqueio());
            return;
        }
        // A false result means there are no saved prints yet, and it is reported as a balloon.
        if (!JanelaEditor.AbrirHistorico())
        {
            Avisar("Ainda nao ha nenhum print guardado.");
        }
    }

    // Um print ja recortado com medidas (--area=x,y,largura,altura): abre o editor
    private void AbrirDireto(string medidas)
    {
        if (!Licenca.PodeUsar)
        {
            AbrirLicenca(MotivoBloqueio());
            return;
        }
        try
        {
            // Parsing uses the invariant culture, so "10.5" reads the same whatever the system
            // decimal separator; fewer than four numbers or a non-number throws, and the catch
            // below only logs it.
            var numeros = medidas.Split(',').Select(n => double.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // The whole screen is captured, the rectangle passes through tela.ParaFoto before
            // cropping, and the crop is copied to the clipboard and opened in the editor with the
            // current time.
            var tela = CapturaTela.Capturar();
            var recorte = CapturaTela.Recortar(tela.Imagem, tela.ParaFoto(new Rect(
                numeros[0], numeros[1], numeros[2], numeros[3])));
            AreaTransferencia.Copiar(recorte);
            JanelaEditor.Mostrar(recorte, DateTime.Now);
            Log.Escrever($"editor aberto direto em {medidas}");
        }
        catch (Exception ex)
        {
            Log.Escrever($"falhou o modo direto: {ex.Message}");
        }
    }

    private void Avisar(string texto)
    {
        // Shown for 4000 ms; does nothing while the tray icon does not exist.
        _bandeja?.ShowBalloonTip(4000, "SyteLor", texto, System.Windows.Forms.ToolTipIcon.Info);
    }

    // As duas teclas
    private void RegistrarAtalho(bool avisar)
    {
        if (_atalho == null)
        {
            return;
        }
        // The quick key is registered first and a failure is only logged; the main key then tries
        // the configured combination and, failing that, Ctrl + Shift + S.
        var rapida = _atalho.Registrar(2, _config.ModsRapidaWpf, _config.TeclaRapidaWpf);
        if (!rapida)
        {
            Log.Escrever($"NAO reservei a tecla do print rapido: {_config.DescricaoRapida}");
        }
        // A tecla de abrir o editor: se a escolhida ja for de outro programa,
        // tenta Ctrl + Shift + S.
        if (_atalho.Registrar(1, _config.ModsWpf, _config.TeclaWpf))
        {
            Log.Escrever($"atalho reservado: {_config.Descricao}");
            AtualizarBandeja();
            if (avisar)
            {
                Avisar(rapida
                    ? $"{_config.Descricao} abre com marcacao. {_config.DescricaoRapida} so copia."
                    : $"Pronto. Aperte {_config.Descricao} para printar. A tecla do print rapido ja era de outro programa.");
            }
            return;
        }
        // Temporary Config used only to turn "S" and "Control, Shift" into WPF enums through its
        // parsing properties.
        var padrao = new Config { Tecla = "S", Modificadores = "Control, Shift" };
        if (_atalho.Registrar(1, padrao.ModsWpf, padrao.TeclaWpf))
        {
            _config.Tecla = padrao.Tecla;
            _config.Modificadores = padrao.Modificadores;
            // Saved so that the next launch registers the fallback combination directly.
            _config.Salvar();
            AtualizarBandeja();
            Avisar($"A tecla escolhida ja era de outro programa. Ficou {_config.Descricao}.");
            return;
        }
        Log.Escrever("NAO consegui reservar nenhuma tecla");
        Avisar("Nao consegui reservar a tecla de atalho. Escolha outra na janela do programa.");
    }

    private void Encerrar()
    {
        // Setting _bandeja to null after disposal makes OnExit skip the tray.
        if (_bandeja != null)
        {
            _bandeja.Visible = false;
            _bandeja.Dispose();
            _bandeja = null;
        }
        _atalho?.Dispose();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_bandeja != null)
        {
            _bandeja.Visible = false;
            _bandeja.Dispose();
        }
        _atalho?.Dispose();
        // The wait is unregistered before the event it watches is disposed, and the mutex is
        // released last.
        _escuta?.Unregister(null);
        _chamado?.Dispose();
        _instancia?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>As configuracoes que a pessoa escolhe na janela do SyteLor</summary>
public sealed class Config
{
    /// <summary>
    /// Stored as enum names so the JSON stays readable; "Snapshot" names the same Key value as
    /// PrintScreen, so the defaults are Ctrl + PrintScreen and Ctrl + Shift + PrintScreen.
    /// </summary>
    public string Tecla { get; set; } = "Snapshot";
    public string Modificadores { get; set; } = "Control";
    public string TeclaRapida { get; set; } = "Snapshot";
    public string ModificadoresRapida { get; set; } = "Control, Shift";

    public Key TeclaWpf
    {
        // An unknown name falls back to PrintScreen.
        get => Enum.TryParse(Tecla, out Key k) ? k : Key.PrintScreen;
    }

    public ModifierKeys ModsWpf
    {
        // "Control, Shift" parses as a flag combination; unknown text gives None, meaning no
        // modifier.
        get => Enum.TryParse(Modificadores, out ModifierKeys m)
            ? m : ModifierKeys.None;
    }

    /// <summary>A tecla do print rapido, no formato do WPF</summary>
    public Key TeclaRapidaWpf
    {
        get => Enum.TryParse(TeclaRapida, out Key k) ? k : Key.PrintScreen;
    }

    public ModifierKeys ModsRapidaWpf
    {
        get => Enum.TryParse(ModificadoresRapida, out ModifierKeys m)
            ? m : ModifierKeys.None;
    }

    public string Descricao => Descrever(ModsWpf, TeclaWpf);
    public string DescricaoRapida => Descrever(ModsRapidaWpf, TeclaRapidaWpf);

    /// <summary>Escreve a combinacao por extenso, ex: Ctrl + Shift + S</summary>
    public static string Descrever(ModifierKeys mods, Key tecla)
    {
        var partes = new List<string>();
        // Modifiers always come out in the order Ctrl, Alt, Shift, Win, so Shift|Control with S
        // gives "Ctrl + Shift + S".
        if (mods.HasFlag(ModifierKeys.Control))
        {
            partes.Add("Ctrl");
        }

        if (mods.HasFlag(ModifierKeys.Alt))
        {
            partes.Add("Alt");
        }

        if (mods.HasFlag(ModifierKeys.Shift))
        {
            partes.Add("Shift");
        }

        if (mods.HasFlag(ModifierKeys.Windows))
        {
            partes.Add("Win");
        }

        // O PrintScreen aparece com o nome que esta escrito na tecla
        partes.Add(tecla == Key.PrintScreen ? "PrintScreen" : tecla.ToString());
        return string.Join(" + ", partes);
    }

    // Abrir o SyteLor junto com o Windows
    private const string ChaveStartup = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool AbreComOWindows
    {
        get
        {
            try
            {
                using var chave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ChaveStartup);
                // A value named SyteLor under the per-user Run key means start-with-Windows is on;
                // registry errors read as off.
                return chave?.GetValue("SyteLor") != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
        set
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when absent; the
                // executable path is quoted so paths containing spaces still work.
                using var chave = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ChaveStartup);
                if (chave == null)
                {
                    return;
                }
                if (value)
                {
                    // --oculto: abre guardado na bandeja, sem janela na cara
                    chave.SetValue("SyteLor", $"\"{Environment.ProcessPath}\" --oculto");
                }
                else
                {
                    // throwOnMissingValue false, so turning this off when it is already off does
                    // nothing.
                    chave.DeleteValue("SyteLor", false);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private static string Caminho
    {
        get
        {
            var pasta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SyteLor");
            // Runs on every read of the path, so Salvar has a folder to write into;
            // CreateDirectory does nothing when the folder exists.
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, "config.json");
        }
    }

    public static Config Carregar()
    {
        try
        {
            if (File.Exists(Caminho))
            {
                // A JSON "null" yields null and is replaced by defaults; properties missing from
                // the file keep their initializer values.
                return System.Text.Json.JsonSerializer.Deserialize<Config>(File.ReadAllText(Caminho))
                    ?? new Config();
            }
        }
        catch (Exception)
        {
            // Arquivo quebrado - segue com o padrao
        }
        return new Config();
    }

    public void Salvar()
    {
        try
        {
            // Read-only properties such as Descricao are written too but are skipped on load
            // because they have no setter; write errors are swallowed.
            File.WriteAllText(Caminho, System.Text.Json.JsonSerializer.Serialize(this,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
        }
    }
}
