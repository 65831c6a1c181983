using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace SyteLor.Core.Util;

/// <summary>
/// Todo print fica guardado na pasta dos prints: um PNG com o nome da hora
/// (até o milésimo) e, ao lado, as marcações dele em JSON.
/// </summary>
public static class Historico
{
    private const string Prefixo = "print-";
    /// <summary>
    /// Fixed-width digits, so ordinal order of the names is the same as time order. Two prints in
    /// the same millisecond get the same name, and the second overwrites the first.
    /// </summary>
    private const string FormatoHora = "yyyyMMdd-HHmmss-fff";

    public static string Guardar(BitmapSource imagem, DateTime quando)
    {
        var arquivo = Path.Combine(AreaTransferencia.PastaPadrao(),
            Prefixo + quando.ToString(FormatoHora, CultureInfo.InvariantCulture) + ".png");
        AreaTransferencia.SalvarPng(imagem, arquivo);
        return arquivo;
    }

    /// <summary>A imagem inteira em memória (o arquivo fica livre para apagar); null se não der para ler.</summary>
    public static BitmapSource? Ler(string arquivo)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // Bytes are read first and decoded with OnLoad, so no handle to the file stays open.
            // Freeze lets other threads use the image.
            img.StreamSource = new MemoryStream(File.ReadAllBytes(arquivo));
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static IReadOnlyList<AnotacaoSalva> LerMarcacoes(string arquivo)
    {
        try
        {
            // A missing or broken file, or JSON holding just null, all give an empty list.
            return JsonSerializer.Deserialize<List<AnotacaoSalva>>(File.ReadAllText(Marcacoes(arquivo))) ?? [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    public static void GravarMarcacoes(string arquivo, IEnumerable<AnotacaoSalva> marcacoes)
    {
        File.WriteAllText(Marcacoes(arquivo), JsonSerializer.Serialize(marcacoes.ToList()));
    }

    /// <summary>Os últimos prints guardados, o mais novo primeiro (as cópias "-marcado" ficam de fora).</summary>
    public static IReadOnlyList<string> Recentes(int quantos)
    {
        return Directory.EnumerateFiles(AreaTransferencia.PastaPadrao(), Prefixo + "*.png")
            .Where(a => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(a)[Prefixo.Length..], FormatoHora,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .OrderByDescending(a => Path.GetFileName(a), StringComparer.Ordinal)
            .Take(quantos)
            .ToList();
    }

    public static void Apagar(string arquivo)
    {
        // File.Delete does not throw when the file is missing, so a print without marcacoes
        // deletes fine.
        File.Delete(arquivo);
        File.Delete(Marcacoes(arquivo));
    }

    private static string Marcacoes(string arquivo) => Path.ChangeExtension(arquivo, ".json");
}
