namespace NordaVex.App.Dialogs;

/// <summary>
/// O que a tela de entrada oferece. Os números são os de <c>AppSettings.ModuloPadrao</c>
/// (0 desenho, 1 cálculo, 2 projeto), que a tela converte direto para este tipo.
/// </summary>
public enum ModuloDoPrograma
{
    Desenho = 0,
    Calculo = 1,
    Projeto = 2,
}
