namespace NordaVex.Structural.Validacao;

/// <summary>O resultado de um caso de validação.</summary>
public sealed record ResultadoDoCaso(
    CasoDeValidacao Caso,
    double Obtido,
    double Desvio,
    bool Passa,
    string Erro);

public sealed record CasoDeValidacao(
    string Id,
    string Area,
    string Titulo,
    string Fonte,
    TipoDeFonte Tipo,
    string Grandeza,
    double Esperado,
    double Tolerancia,
    Func<double> Obtido,
    string Observacao = "")
{
    /// <summary>Roda o caso e mede o desvio relativo contra o gabarito.
    /// Uma <see cref="Exception"/> reprova o caso, com a mensagem guardada em
    /// <see cref="ResultadoDoCaso.Erro"/>.</summary>
    public ResultadoDoCaso Rodar()
    {
        try
        {
            var obtido = Obtido();
            // The 1e-12 floor avoids division by zero; with Esperado 200 and 210 obtained, the
            // deviation is 0.05.
            var desvio = Math.Abs(obtido - Esperado) / Math.Max(Math.Abs(Esperado), 1e-12);
            return new ResultadoDoCaso(this, obtido, desvio, desvio <= Tolerancia, "");
        }
        catch (Exception ex)
        {
            // NaN and infinite deviation make a failed run never pass, whatever the tolerance.
            return new ResultadoDoCaso(this, double.NaN, double.PositiveInfinity, false, ex.Message);
        }
    }

    public override string ToString() => Id + " — " + Titulo;
}
