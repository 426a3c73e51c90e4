using NordaVex.Structural.Model;

namespace NordaVex.Structural.Design;

/// <summary>Uma verificação de uma barra: solicitante contra resistente.</summary>
public sealed record Verificacao(string Nome, string Item, double Solicitante, double Resistente, string Unidade, string Detalhe = "")
{
    /// <summary>Razão entre solicitante e resistente.</summary>
    public double Aproveitamento => Math.Abs(Resistente) > 1e-12 ? Math.Abs(Solicitante) / Math.Abs(Resistente)
        : Math.Abs(Solicitante) > 1e-12 ? double.PositiveInfinity : 0; // Sem resistência: zero sem carga, falha com carga.
    /// <summary>Se a verificação passa.</summary>
    public bool Passa => Aproveitamento <= 1.005; // Tolerância numérica de 0,5%.

    /// <summary>Memória de cálculo, montada sob demanda.</summary>
    public Func<IReadOnlyList<PassoDeCalculo>>? Memoria { get; init; }
    /// <summary>Passos da memória de cálculo.</summary>
    public IReadOnlyList<PassoDeCalculo> Passos => Memoria?.Invoke() ?? Array.Empty<PassoDeCalculo>();
    /// <summary>
    /// The ratio shown as P1 is multiplied by 100. A check at 1.004 prints 100.4% and still passes
    /// under the 1.005 tolerance.
    /// </summary>
    public override string ToString() => $"{Nome}: {Solicitante:0.##} / {Resistente:0.##} {Unidade} = {Aproveitamento:P1} {(Passa ? "OK" : "NÃO PASSA")}";
}

/// <summary>Resultado da verificação de uma peça.</summary>
public sealed class ResultadoDaVerificacao
{
    /// <summary>Nome da peça verificada.</summary>
    public required string Peca { get; init; }
    /// <summary>Nome do perfil.</summary>
    public required string Perfil { get; init; }
    /// <summary>Maior aproveitamento entre as verificações.</summary>
    public double Aproveitamento
    {
        get
        {
            // An empty list yields 0. Max would throw on an empty sequence.
            if (Verificacoes.Count==0) return 0;
            return Verificacoes.Max(v => v.Aproveitamento);
        }
    }
    /// <summary>Se todas as verificações passam.</summary>
    public bool Passa => Verificacoes.All(v => v.Passa);
    /// <summary>Verificação de maior aproveitamento.</summary>
    public Verificacao? Critica => Verificacoes.Count==0?null:Verificacoes.MaxBy(v=>v.Aproveitamento);

    /// <summary>Verificações da peça.</summary>
    public List<Verificacao> Verificacoes { get; } = new();
    /// <summary>Acrescenta uma verificação.</summary>
    public void Acrescentar(Verificacao v) => Verificacoes.Add(v);
    /// <summary>Acrescenta uma verificação.</summary>
    public void Acrescentar(string nome,string item,double sd,double rd,string unidade,string detalhe="",Func<IReadOnlyList<PassoDeCalculo>>? memoria=null)
        => Verificacoes.Add(new Verificacao(nome,item,sd,rd,unidade,detalhe){Memoria=memoria});
    /// <summary>Avisos da verificação.</summary>
    public List<string> Avisos { get; } = new();

    /// <summary>
    /// This reports the largest ratio among the checks. A concrete member or one with no ultimate
    /// combination shows 0% and OK.
    /// </summary>
    public override string ToString() => $"{Peca} ({Perfil}): {Aproveitamento:P0} — {(Passa ? "OK" : "NÃO PASSA")}";
}
