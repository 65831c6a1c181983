/*
 * Tests the file side of Historico in a redirected pictures folder. Each test starts from an
 * emptied folder and writes fake PNGs named like real prints. The tests then check that markings
 * round-trip through JSON, that missing or broken JSON reads as no markings, that Recentes orders
 * and filters by name, and that Apagar removes both files.
 */
using SyteLor.Core.Util;

namespace SyteLor.Tests;

/// <summary>O historico dos prints: so a parte de arquivos, que roda fora do Windows.</summary>
public class HistoricoTests
{
    private readonly string _pasta = AreaTransferencia.PastaPadrao();

    public HistoricoTests()
    {
        // Guards the delete loop below, so it only ever empties a folder under the temporary root.
        Assert.StartsWith(PastaTemporaria.Raiz, _pasta);
        foreach (var arquivo in Directory.GetFiles(_pasta)) File.Delete(arquivo);
    }

    private string Print(string hora)
    {
        var arquivo = Path.Combine(_pasta, "print-" + hora + ".png");
        // Three bytes, not a real image: these methods only look at names and existence.
        File.WriteAllBytes(arquivo, [1, 2, 3]);
        return arquivo;
    }

    [Fact]
    public void MarcacoesVoltamComoForamGravadas()
    {
        var arquivo = Print("20261210-101500-000");
        var seta = new AnotacaoSalva
        {
            Tipo = "Seta", P1X = 1, P1Y = 2, P2X = 30, P2Y = 40, Cor = "#FFE11D48", Espessura = 4,
        };
        var texto = new AnotacaoSalva { Tipo = "Texto", Texto = "olha aqui", Fonte = 22, LarguraTexto = 180 };
        var caneta = new AnotacaoSalva { Tipo = "Caneta", Tracos = [1, 1, 5, 8, 9, 2] };

        Historico.GravarMarcacoes(arquivo, [seta, texto, caneta]);
        var lidas = Historico.LerMarcacoes(arquivo);

        Assert.Equal(3, lidas.Count);
        Assert.Equal(("Seta", 1d, 2d, 30d, 40d, "#FFE11D48", 4d),
            (lidas[0].Tipo, lidas[0].P1X, lidas[0].P1Y, lidas[0].P2X, lidas[0].P2Y, lidas[0].Cor, lidas[0].Espessura));
        Assert.Equal(("olha aqui", 22d, 180d), (lidas[1].Texto, lidas[1].Fonte, lidas[1].LarguraTexto));
        Assert.Equal([1d, 1, 5, 8, 9, 2], lidas[2].Tracos);
        // The arrow was saved with its default empty Tracos, which reads back as an empty array,
        // not null.
        Assert.Empty(lidas[0].Tracos);
    }

    [Fact]
    public void MarcacoesQueFaltamOuQuebradasSaoNenhuma()
    {
        var semMarcas = Print("20261210-101500-000");
        Assert.Empty(Historico.LerMarcacoes(semMarcas));

        var quebrado = Print("20261210-101501-000");
        // Truncated JSON makes the deserializer throw; LerMarcacoes catches it and returns an
        // empty list.
        File.WriteAllText(Path.ChangeExtension(quebrado, ".json"), "[{\"Tipo\": \"Seta\", ");
        Assert.Empty(Historico.LerMarcacoes(quebrado));
    }

    [Fact]
    public void RecentesDaOMaisNovoPrimeiroSemAsCopiasMarcadas()
    {
        Assert.Empty(Historico.Recentes(1)); // "Ainda nao ha nenhum print guardado"

        var velho = Print("20261209-235959-999");
        var mesmoSegundo1 = Print("20261210-101500-100");
        var mesmoSegundo2 = Print("20261210-101500-900");
        var novo = Print("20261210-111500-000");
        // The text after print- fails the exact time format, so Recentes skips this file, and it
        // skips the next one for its extra suffix.
        Print("20261210-120000-marcado");
        File.WriteAllBytes(Path.Combine(_pasta, "print-20261210-130000-000-marcado.png"), [1]);

        // The time part has fixed width, so a descending ordinal name sort gives newest first:
        // 101500-900 comes before 101500-100.
        Assert.Equal([novo, mesmoSegundo2, mesmoSegundo1, velho], Historico.Recentes(12));
        Assert.Equal([novo, mesmoSegundo2], Historico.Recentes(2));
    }

    [Fact]
    public void ApagarTiraOPrintESuasMarcacoes()
    {
        var fica = Print("20261210-101500-000");
        var sai = Print("20261210-101600-000");
        Historico.GravarMarcacoes(sai, [new AnotacaoSalva { Tipo = "Linha" }]);

        Historico.Apagar(sai);

        Assert.False(File.Exists(sai));
        Assert.False(File.Exists(Path.ChangeExtension(sai, ".json")));
        Assert.Equal([fica], Historico.Recentes(12));
    }
}
