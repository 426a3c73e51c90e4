namespace NordaVex.Structural.Loads;

public sealed record DadosDeVento
{
    public double V0 { get; init; } = 45;
    public Topografia Topografia { get; init; } = Topografia.Plano;
    public CategoriaDeTerreno Categoria { get; init; } = CategoriaDeTerreno.IV;
    public ClasseDaEdificacao Classe { get; init; } = ClasseDaEdificacao.B;
    public GrupoDeSeguranca Grupo { get; init; } = GrupoDeSeguranca.BaixaOcupacao;
    /// <summary>0 = usa a tabela da NBR; acima de 0, valor digitado (até 1,5).</summary>
    public double S3Informado { get; init; } = 0;
    public PermeabilidadeDaEdificacao Permeabilidade { get; init; } = PermeabilidadeDaEdificacao.DuasFacesOpostasPermeaveis;
    public double AlturaDeReferencia { get; init; } = 6;
    public FaceDoPortao Portao { get; init; } = FaceDoPortao.Lateral;
    public string Cidade { get; init; } = "";
    /// <summary>Cidade da lista de isopletas (NBR 6123 figura 1) quando o V0 bate com o valor dela. Null quando não bate.</summary>
    public CidadeDoVento CidadeDoV0
    {
        // The city is only returned when its map V0 equals the typed V0 within 1e-9, so editing V0
        // by hand detaches the city; an empty or unknown name also gives null.
        get { var c = IsopletasDasCidades.Buscar(Cidade); return c is not null && Math.Abs(c.V0 - V0) < 1e-9 ? c : null; }
    }
    public double RazaoDoPortao { get; init; } = 0.3;

    public string? Problema()
    {
        // The accepted range 20 to 60 m/s is wider than the map's 30 to 50, so values read off
        // other sources still pass.
        if (V0 < 20 || V0 > 60) return $"A velocidade básica do vento tem de ficar entre 20 e 60 m/s (o mapa de isopletas vai de 30 a 50).";
        if (AlturaDeReferencia <= 0) return "A altura de referência tem de ser positiva.";
        // Zero here means the table value is used, so 0 is valid and only negatives or values
        // above 1.5 are rejected.
        if (S3Informado < 0 || S3Informado > 1.5) return "O S₃ digitado tem de ficar entre 0 (pela tabela) e 1,5.";
        return null;
    }
}
