/*
 * Runs the Licenca client against the local server in stubs/site, which PastaTemporaria starts
 * before any test and points SYTELOR_SITE at. That server gives fixed replies: no trial or
 * license, 403 on activation, pending PIX orders and one redeem message for every email. A paid
 * order carries whatever license text the test posts.
 */
using System.Net.Http.Json;
using SyteLor.App;

namespace SyteLor.Tests;

/// <summary>O cliente da licenca contra o substituto do site (que recusa tudo e cobra sem receber).</summary>
public class LicencaTests
{
    [Fact]
    public async Task ConferirSemTesteNemLicencaNaoDeixaUsar()
    {
        await Licenca.Conferir();

        Assert.NotEqual(DateTime.MinValue, Licenca.UltimaConferencia); // o site respondeu
        // /api/estado answers sem-licenca, so nothing should be licensed or usable.
        Assert.False(Licenca.Licenciado);
        Assert.True(Licenca.SemTeste);
        Assert.False(Licenca.PodeUsar);
        Assert.Equal("Conecte à internet para começar o teste grátis", Licenca.Resumo);
    }

    [Fact]
    public async Task AtivarDevolveOErroDoSite()
    {
        // The erro text from the 403 body is expected back word for word.
        Assert.Equal("Chave não encontrada.", await Licenca.Ativar("AAAA-BBBB-CCCC-DDDD"));
        Assert.False(Licenca.Licenciado);
    }

    [Fact]
    public async Task PixFicaPendenteEnquantoNaoPagam()
    {
        var antes = DateTime.Now;
        var (pix, erro) = await Licenca.GerarPix("cliente@exemplo.com");

        Assert.Null(erro);
        Assert.NotNull(pix);
        Assert.NotEmpty(pix.Pedido);
        Assert.True(pix.Valor > 0);
        Assert.Contains(pix.Pedido, pix.CopiaCola);
        // The server sets expira one day ahead in Unix milliseconds, so a one-hour margin holds.
        Assert.True(pix.Expira > antes.AddHours(1));
        // The server sends no QR field, and the test expects an empty string for it.
        Assert.Equal(("pendente", true, "cliente@exemplo.com", ""), (pix.Status, pix.Ativo, pix.Email, pix.QrBase64));
        Assert.Equal("pendente", await Licenca.SituacaoPedido(pix.Pedido));
    }

    [Fact]
    public async Task ResgatarDaAMesmaMensagemParaQualquerEmail()
    {
        var (ok, msg) = await Licenca.Resgatar("cliente@exemplo.com");
        Assert.True(ok);
        Assert.NotEmpty(msg);
        Assert.Equal((true, msg), await Licenca.Resgatar("outro@exemplo.com"));
    }

    [Fact]
    public async Task PedidoPagoComLicencaSemAssinaturaDoSiteNaoLicencia()
    {
        var (pix, _) = await Licenca.GerarPix("cliente@exemplo.com");
        Assert.NotNull(pix);
        // A base64 license body naming this machine; the text after the dot below is not a
        // signature made by the site.
        var conteudo = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            $"{{\"tipo\":\"licenca\",\"maquina\":\"{Licenca.Maquina}\",\"chave\":\"FORJADA\",\"validaAte\":4102444800000}}"));
        using var site = new HttpClient { BaseAddress = new Uri(Licenca.Site) };
        // /teste/pagar stores this text on the order, so /api/pedido then reports pago and returns
        // it.
        var pago = await site.PostAsJsonAsync("/teste/pagar", new { pedido = pix.Pedido, licenca = conteudo + ".AAAA" });
        pago.EnsureSuccessStatusCode();

        Assert.Equal("pago", await Licenca.SituacaoPedido(pix.Pedido));
        // A paid status alone must not license: the unsigned text is expected to be rejected, and
        // Chave must not take the forged value.
        Assert.False(Licenca.Licenciado);
        Assert.False(Licenca.PodeUsar);
        Assert.NotEqual("FORJADA", Licenca.Chave);
    }
}
