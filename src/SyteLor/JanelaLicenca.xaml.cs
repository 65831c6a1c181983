using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SyteLor.App;

/// <summary>
/// Tela de licença: compra por PIX, ativação por chave e resgate da chave por e-mail.
/// </summary>
public partial class JanelaLicenca : Window
{
    private static readonly SolidColorBrush Verde = new(Color.FromRgb(34, 197, 94));
    private static readonly SolidColorBrush Laranja = new(Color.FromRgb(245, 158, 11));

    private Licenca.Pix? _pix;
    private bool _consultando;
    private readonly DispatcherTimer _espera = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly string? _avisoInicial;

    /// <param name="aviso">Mensagem de cima da tela. Ex.: "Compra autorizada. Cole a chave abaixo."
    /// Some sozinha quando a licença passa a permitir o uso.</param>
    public JanelaLicenca(string? aviso = null)
    {
        InitializeComponent();

        AbaComprar.Click += (_, _) => Aba(PnComprar);
        AbaChave.Click += (_, _) => Aba(PnChave);
        AbaResgatar.Click += (_, _) => Aba(PnResgatar);

        BtGerarPix.Click += async (_, _) => await GerarPix();
        TxEmailCompra.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await GerarPix(); };
        BtCopiarPix.Click += (_, _) =>
        {
            if (_pix is null) return;
            try { Clipboard.SetText(_pix.CopiaCola); Mensagem("Código PIX copiado. Cole no app do banco.", Verde); }
            catch { Mensagem("Não consegui copiar. Tente de novo.", Laranja); }
        };
        BtOutroEmail.Click += (_, _) =>
        {
            PararEspera();
            PnPix.Visibility = Visibility.Collapsed;
            PnEmailCompra.Visibility = Visibility.Visible;
        };

        BtAtivar.Click += async (_, _) => await Ativar();
        TxChaveNova.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Ativar(); };

        BtResgatar.Click += async (_, _) => await Resgatar();
        TxEmailResgate.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Resgatar(); };

        BtFechar.Click += (_, _) => Close();
        BtSuporte.Click += (_, _) => Suporte.Abrir();
        _espera.Tick += async (_, _) => await ConsultarPagamento();
        Licenca.Mudou += Atualizar;
        // Unsubscribes from the static event so the closed window is no longer reached from
        // Licenca, and stops the poll timer.
        Closed += (_, _) => { Licenca.Mudou -= Atualizar; PararEspera(); };
        // Conteúdo mais baixo que a tela cortava a borda de baixo, com o X de fechar junto.
        SizeChanged += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            // Keeps the bottom edge inside the work area with an 8 px gap. Math.Max stops a window
            // taller than the work area from having its top pushed above the screen.
            if (Top + ActualHeight > area.Bottom) Top = Math.Max(area.Top, area.Bottom - ActualHeight - 8);
        };

        Atualizar();
        if (Licenca.DerrubadaPorOutro) Aba(PnChave);
        _avisoInicial = aviso;
        // This must come after Aba(), because Aba() collapses the message.
        if (aviso is not null) Mensagem(aviso, Laranja);

        Loaded += async (_, _) =>
        {
            Activate();
            await Licenca.Conferir();
        };
    }

    private void Atualizar()
    {
        // Licenca.Mudou is a static event and may be raised off the UI thread, so the controls are
        // updated through the dispatcher. This also means the body runs after the constructor has
        // already set _avisoInicial.
        Dispatcher.BeginInvoke(() =>
        {
            TxSituacao.Text = Licenca.Resumo;
            // Hides the message only while it still shows the opening notice, so a later success
            // or error message stays visible.
            if (Licenca.PodeUsar && TxMensagem.Text == _avisoInicial) TxMensagem.Visibility = Visibility.Collapsed;

            bool tem = Licenca.Licenciado;
            PnLicenciado.Visibility = tem ? Visibility.Visible : Visibility.Collapsed;
            PnSemLicenca.Visibility = tem ? Visibility.Collapsed : Visibility.Visible;
            if (tem)
            {
                // Pagamento confirmado por outro caminho (resgate por e-mail, outra aba) e
                // a chave chegou: não deixa o QR antigo ligado fazendo poll à toa.
                PararEspera();
                TxEmail.Text = "Comprado por " + Licenca.EmailLicenca;
                TxChave.Text = Licenca.Chave ?? "";
            }
        });
    }

    private void Aba(Border qual)
    {
        foreach (var (painel, botao) in new[] { (PnComprar, AbaComprar), (PnChave, AbaChave), (PnResgatar, AbaResgatar) })
        {
            painel.Visibility = ReferenceEquals(painel, qual) ? Visibility.Visible : Visibility.Collapsed;
            // FindResource throws if the "AcaoPrincipal" or "Acao" style is missing from the
            // resources.
            botao.Style = (Style)FindResource(ReferenceEquals(painel, qual) ? "AcaoPrincipal" : "Acao");
        }
        AbaResgatar.Margin = new Thickness(0);
        TxMensagem.Visibility = Visibility.Collapsed;
    }

    private void Mensagem(string texto, Brush cor)
    {
        TxMensagem.Text = texto;
        TxMensagem.Foreground = cor;
        TxMensagem.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The button stays disabled while the work runs. The finally block restores the original
    /// content even if the work throws.
    /// </summary>
    private async Task Ocupado(Button bt, Func<Task> trabalho)
    {
        var texto = bt.Content;
        bt.IsEnabled = false; bt.Content = "Aguarde...";
        try { await trabalho(); }
        finally { bt.IsEnabled = true; bt.Content = texto; }
    }

    // --- compra ---

    private Task GerarPix() => Ocupado(BtGerarPix, async () =>
    {
        var email = TxEmailCompra.Text.Trim();
        // This is only a loose check: anything containing '@' and '.' gets through, and the server
        // makes the real decision.
        if (!email.Contains('@') || !email.Contains('.')) { Mensagem("Digite um e-mail válido. A chave vai para ele.", Laranja); return; }
        TxMensagem.Visibility = Visibility.Collapsed;
        await BuscarPix(email);
    });

    /// <returns>true se gerou o PIX e mostrou o QR; false se falhou e mostrou a tela
    /// de e-mail de novo, já com o aviso do que aconteceu.</returns>
    private async Task<bool> BuscarPix(string email)
    {
        var (pix, erro) = await Licenca.GerarPix(email);
        if (pix is null) { MostrarSemQr(erro ?? "Não consegui confirmar o código PIX. Tente de novo."); return false; }

        _pix = pix;
        // An order that is already paid shows no QR and starts no polling, but it still counts as
        // success.
        if (pix.Status == "pago")
        {
            // Compra já paga: atualiza a situação na hora, sem esperar o próximo poll.
            await Licenca.SituacaoPedido(pix.Pedido);
            PararEspera();
            Mensagem("Esse pagamento já foi recebido. A licença está ativa.", Verde);
            return true;
        }
        if (!pix.Ativo) { MostrarSemQr("Não consegui confirmar o código PIX. Tente de novo."); return false; }

        // Uses a fixed pt-BR culture, so 29.9 shows as "R$ 29,90" whatever the machine's culture
        // is.
        TxValor.Text = pix.Valor.ToString("C", new CultureInfo("pt-BR"));
        ImQr.Source = Qr(pix.QrBase64);
        PnEmailCompra.Visibility = Visibility.Collapsed;
        PnPix.Visibility = Visibility.Visible;
        TxAguardando.Text = "Código ativo · vale até " + pix.Expira.ToString("dd/MM 'às' HH:mm") + "\nEsperando o pagamento...";
        TxAguardando.Foreground = Laranja;
        _espera.Start();
        Log.Escrever($"pix ativo: pedido {pix.Pedido}, vale ate {pix.Expira:s}");
        return true;
    }

    private void MostrarSemQr(string aviso)
    {
        // O QR que estava na tela vale para o pedido anterior: mostrar junto aviso e
        // imagem do pedido velho abre espaço para pagar o errado.
        PararEspera();
        // With _pix set to null, the copy button and the poll both do nothing until a new code
        // arrives.
        _pix = null;
        ImQr.Source = null;
        PnPix.Visibility = Visibility.Collapsed;
        PnEmailCompra.Visibility = Visibility.Visible;
        Mensagem(aviso, Laranja);
    }

    private async Task ConsultarPagamento()
    {
        // Tem que guardar: SituacaoPedido pode passar dos 4 s do intervalo (rede ruim, painel
        // devagar) e o timer do WPF re-entra. Sem isso, a confirmação seria tratada duas vezes.
        if (_pix is null || _consultando) return;
        _consultando = true;
        try
        {
            string status = await Licenca.SituacaoPedido(_pix.Pedido);
            if (status == "pago")
            {
                PararEspera();
                TxAguardando.Text = "Pagamento recebido!";
                TxAguardando.Foreground = Verde;
                Mensagem("Obrigado! A licença está ativa e a chave foi para o seu e-mail.", Verde);
            }
            else if (status != "pendente" || DateTime.Now > _pix.Expira.AddMinutes(-60))
            {
                // Ou já não serve mais, ou está a menos de 1h do vencimento e ainda "pendente":
                // gera outro na hora em vez de deixar o cliente preso num QR morto.
                PararEspera();
                Log.Escrever($"pix {_pix.Pedido} morreu ({status}), gerando outro");
                ImQr.Source = null;
                TxAguardando.Text = "Esse código venceu. Gerando um novo...";
                TxAguardando.Foreground = Laranja;
                // Uses _pix.Email before BuscarPix replaces _pix. If that fails, MostrarSemQr sets
                // _pix to null and later ticks return immediately.
                await BuscarPix(_pix.Email);
            }
            // senão: ainda pendente e ainda no prazo de 60min de folga: continua esperando
        }
        finally { _consultando = false; }
    }

    private void PararEspera() => _espera.Stop();

    /// <summary>
    /// Monta a imagem do QR a partir do base64, já carregada e congelada.
    /// </summary>
    private static BitmapImage? Qr(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        var img = new BitmapImage();
        img.BeginInit();
        // Malformed base64 throws FormatException. Nothing here catches it, and Ocupado still
        // re-enables the button.
        img.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
        // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
        // afterwards. Freeze makes the image immutable and usable from other threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        img.Freeze();
        return img;
    }

    // --- ativação ---

    private Task Ativar() => Ocupado(BtAtivar, async () =>
    {
        string chave = TxChaveNova.Text.Trim();
        // A trimmed key shorter than 16 characters is rejected without a call. Longer keys are
        // validated by Licenca.Ativar.
        if (chave.Length < 16) { Mensagem("Cole a chave inteira, do jeito que veio no e-mail.", Laranja); return; }
        var erro = await Licenca.Ativar(chave);
        if (erro is not null) { Mensagem(erro, Laranja); return; }
        Mensagem("Pronto, licença ativa neste computador.", Verde);
    });

    private Task Resgatar() => Ocupado(BtResgatar, async () =>
    {
        var email = TxEmailResgate.Text.Trim();
        if (!email.Contains('@')) { Mensagem("Digite o e-mail usado na compra.", Laranja); return; }
        var (ok, msg) = await Licenca.Resgatar(email);
        Mensagem(msg, ok ? Verde : Laranja);
        if (ok) Aba(PnChave);
        // Aba() esconde a mensagem; escreve de novo no fim.
        if (ok) Mensagem(msg + " Depois é só colar a chave aqui.", Verde);
    });
}
