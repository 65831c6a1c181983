namespace SyteLor.Core.Util;

/// <summary>Uma marcação do jeito que fica gravada no arquivo, ao lado do print.</summary>
public sealed class AnotacaoSalva
{
    /// <summary>
    /// Defaults are empty, not null, so fields missing from the JSON still read as empty strings.
    /// </summary>
    public string Tipo { get; set; } = "";
    public double P1X { get; set; }
    public double P1Y { get; set; }
    public double P2X { get; set; }
    public double P2Y { get; set; }
    public string Cor { get; set; } = "";
    public double Espessura { get; set; }
    public string Texto { get; set; } = "";
    public double Fonte { get; set; }
    public double LarguraTexto { get; set; }
    /// <summary>Os pontos da caneta, X e Y seguidos.</summary>
    public double[] Tracos { get; set; } = [];
}
