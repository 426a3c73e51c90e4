using System;

namespace NordaVex.Structural.Design.Ancoragem;

/// <summary>
/// Composição dos esforços que agem no topo do pilar onde a ancoragem é projetada, na
/// faixa de idealização (§18.13.1). Convenção, igual à do inserto na peça:
/// <para>
/// Compressão em <see cref="N"/>: o inserto trabalha em contato com a camada de graute,
/// então o caminho dominante é que ela apoia na peça — sem verificação
/// de pullout, esmagamento do concreto sob a haste nem puncionamento da borda.
/// </para>
/// <para>
/// Tração em <see cref="N"/> >= 0: o concreto abaixo do inserto, a aderência da haste, o
/// concreto lateral e a flexão da chapa são verificados com a parcela da tração isolada dos
/// momentos em planta.
/// </para>
/// <para>
/// <see cref="Vx"/>, <see cref="Vy"/> e os três momentos agem junto com <see cref="N"/>: a
/// composição gera ruptura de aderência por arrancamento, fendilhamento lateral na face
/// tracionada, extração por corte sob momento e flexão/plastificação da chapa — todos
/// combinados pela superfície de interação por rosca.
/// </para>
/// </summary>
public readonly record struct EsforcosNaAncoragem(double N, double Vx, double Vy,
                                                  double Mx, double My, double Mz = 0)
{
    /// <summary> N &gt;= 0 tração, N &lt; 0 compressão (idêntica a <see cref="InsertoEmbutido"/>). </summary>
    public double N { get; init; } = N;
    /// <summary>
    /// Each property re-declares the positional parameter with an init accessor, so `with`
    /// expressions can replace a single force while the others keep their values.
    /// </summary>
    public double Vx { get; init; } = Vx;
    public double Vy { get; init; } = Vy;
    public double Mx { get; init; } = Mx;
    public double My { get; init; } = My;
    public double Mz { get; init; } = Mz;

    /// <summary>
    /// Resultant horizontal shear in plan; it is always non-negative and loses the direction, e.g.
    /// Vx 3 and Vy -4 give V 5.
    /// </summary>
    public double V => Math.Sqrt(Vx * Vx + Vy * Vy);

    /// <summary>
    /// The explicit Deconstruct keeps positional unpacking in the order N, Vx, Vy, Mx, My, Mz, so
    /// callers that unpack by position depend on this order.
    /// </summary>
    public void Deconstruct(out double N, out double Vx, out double Vy,
                            out double Mx, out double My, out double Mz)
    {
        N = this.N;
        Vx = this.Vx;
        Vy = this.Vy;
        Mx = this.Mx;
        My = this.My;
        Mz = this.Mz;
    }
}
