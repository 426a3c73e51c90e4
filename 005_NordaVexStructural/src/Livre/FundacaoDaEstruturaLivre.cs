using NordaVex.Structural.Building;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Model;

namespace NordaVex.Structural.Livre;

/// <summary>
/// A fundação da estrutura livre, pelo tipo que o projeto pede: uma sapata (NBR 6118, 22.6), as
/// estacas pela sondagem (a mesma conta do galpão) ou o pilar engastado embutido no bloco, para
/// cada grupo de apoios iguais, com as reações de todos eles. Sem tipo, ou com dado que falta,
/// nenhuma.
/// </summary>
public static class FundacaoDaEstruturaLivre
{
    public static IReadOnlyList<FundacaoDoApoioLivre> Dimensionar(ModeloLivreCalculado c)
    {
        var d = c.Modelo.Opcoes.Fundacao;
        if (d.Tipo is not (TipoDeFundacaoLivre.Sapata or TipoDeFundacaoLivre.Estacas or TipoDeFundacaoLivre.PilarEmbutido)
            || d.Problema() is not null) return [];
        var solo = new SoloDaSapata(d.TensaoAdmissivelKPa, d.ProfundidadeM, d.PesoEspecificoMedio, d.TangenteDoAtrito);
        var lista = new List<FundacaoDoApoioLivre>();
        foreach (var (g, deAco) in LigacoesDoGalpao.ApoiosComBase(c).Select(g => (g, true))
                     .Concat(LigacoesDoGalpao.ApoiosComBaseDeConcreto(c).Select(g => (g, false))))
        {
            // As reações de todos os apoios do grupo, em cada combinação, separadas por estado limite.
            var servico = new List<CargaNaSapata>();
            var ultimo = new List<CargaNaSapata>();
            foreach (var r in c.Resultados)
                foreach (int no in g.Nos)
                    if (c.Reacao(no, r) is { } re)
                        (r.Combinacao.Estado == EstadoLimite.Servico ? servico : ultimo)
                            .Add(new CargaNaSapata(re.Forca.Z, re.Momento.X, re.Momento.Y, re.Forca.X, re.Forca.Y));
            double ap = g.Perfil.P.Altura, bp = g.Perfil.P.Largura;
            string nome = "Fundação — " + g.Grupo.ToLowerInvariant() + (g.Engaste ? " (engastada)" : " (rotulada)");

            if (d.Tipo == TipoDeFundacaoLivre.Estacas)
            {
                double Momento(CargaNaSapata x) => Math.Max(Math.Abs(x.My) + Math.Abs(x.Hx) * d.ProfundidadeM, Math.Abs(x.Mx) + Math.Abs(x.Hy) * d.ProfundidadeM);
                var estacas = FundacaoDoGalpao.Dimensionar(d.Sondagem!, d.TipoDeEstaca, d.DiametroDaEstacaM, d.Concreto, d.Aco,
                    servico.Select(x => (x.N, Momento(x))).ToList(), ultimo.Select(x => (x.N, Momento(x))).ToList(), ap, bp);
                if (estacas is null) continue;
                var v = new ResultadoDaVerificacao { Peca = nome, Perfil = g.Perfil.Nome };
                foreach (var x in estacas.Verificacao.Verificacoes.Concat(estacas.VerificacaoDoBloco.Verificacoes)) v.Acrescentar(x);
                lista.Add(new FundacaoDoApoioLivre { Nome = nome, Base = g.Nome, Quantidade = g.Nos.Count, Estacas = estacas, Verificacao = v });
                continue;
            }

            // O pilar de aço engastado, embutido: o bloco é a sapata, com altura para o embutimento.
            var (emb, relatorio) = d.Tipo == TipoDeFundacaoLivre.PilarEmbutido && g.Engaste && deAco
                ? PilarMetalicoEmbutido.Dimensionar(nome, g.Perfil.Nome, ap, bp, ultimo, d.Concreto, d.Aco) : default;
            var (sapata, verificacao) = SapataIsolada.Dimensionar(ap, bp, servico, ultimo, solo, d.Concreto, d.Aco,
                alturaMinima: emb is null ? 0 : emb.Adotado + PilarMetalicoEmbutido.CobrimentoMinimoM);
            if (relatorio is not null)
            {
                foreach (var x in relatorio.Verificacoes) verificacao.Acrescentar(x);
                verificacao.Avisos.AddRange(relatorio.Avisos);
            }
            lista.Add(new FundacaoDoApoioLivre
            {
                Nome = nome, Base = g.Nome, Quantidade = g.Nos.Count, Sapata = sapata, Verificacao = verificacao,
                Embutimento = emb, PerfilEmbutido = emb is null ? null : g.Perfil
            });
        }
        return lista;
    }
}
