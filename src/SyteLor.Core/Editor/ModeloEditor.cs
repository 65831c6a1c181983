/*
 * Lists the editor's tools as explicitly numbered enum values.
 */
namespace SyteLor.Core.Editor;

/// <summary>Ferramentas do editor.</summary>
public enum Ferramenta
{
    /// <summary>
    /// Being zero, Selecionar is the enum's default value.
    /// </summary>
    Selecionar = 0,
    Seta = 1,
    Retangulo = 2,
    Elipse = 3,
    Linha = 4,
    Texto = 5,
    Caneta = 6,
    Marcador = 7
}
