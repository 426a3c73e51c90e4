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
            EmbutimentoDoPilar? emb = d.Tipo == TipoDeFundacaoLivre.PilarEmbutido && g.Engaste && deAco
                ? Embutimento(ultimo, g.Perfil.P.Largura, ap, d.Concreto.Fcd) : null;
            var (sapata, verificacao) = SapataIsolada.Dimensionar(ap, bp, servico, ultimo, solo, d.Concreto, d.Aco,
                alturaMinima: emb is null ? 0 : emb.Adotado + 0.15);
            if (emb is not null)
                verificacao.Acrescentar("Embutimento do pilar no bloco", "Marcakis e Mitchell (1980); AISC Design Guide 1",
                    emb.Calculado, emb.Adotado, "m", $"Vc = 0,85·fcd·b·le / (1 + 3,6·e/le) ≥ Vd; binário no concreto {emb.ForcaNoTopoKn:0} kN (topo) e {emb.ForcaNoFundoKn:0} kN (fundo)");
            lista.Add(new FundacaoDoApoioLivre
            {
                Nome = nome, Base = g.Nome, Quantidade = g.Nos.Count, Sapata = sapata, Verificacao = verificacao,
                Embutimento = emb, PerfilEmbutido = emb is null ? null : g.Perfil
            });
        }
        return lista;
    }

    /// <summary>
    /// O embutimento que o concreto segura pelo binário de reações nas faces do perfil: o menor le
    /// (de 5 em 5 cm) com 0,85·fcd·b·le / (1 + 3,6·e/le) ≥ V, e = M/V, na pior combinação última.
    /// O mínimo é uma vez e meia a altura do perfil, e nunca menos de 50 cm.
    /// </summary>
    private static EmbutimentoDoPilar Embutimento(IReadOnlyList<CargaNaSapata> ultimo, double b, double h, double fcd)
    {
        double minimo = Math.Max(1.5 * h, 0.5), calculado = 0, topo = 0, fundo = 0;
        foreach (var x in ultimo)
        {
            double v = Math.Sqrt(x.Hx * x.Hx + x.Hy * x.Hy), m = Math.Sqrt(x.Mx * x.Mx + x.My * x.My);
            if (v < 1e-9 && m < 1e-9) continue;
            // V·(1 + 3,6·e/le) = V + 3,6·M/le, sem dividir por V.
            double le = 0.05;
            while (le < 10 && 0.85 * fcd * b * le < v + 3.6 * m / le) le += 0.05;
            if (le <= calculado) continue;
            // As duas forças a le/6 do topo e do fundo (braço 2/3 de le).
            calculado = le;
            topo = (m + v * 5 * le / 6) / (2 * le / 3);
            fundo = topo - v;
        }
        double adotado = Math.Ceiling(Math.Max(calculado, minimo) / 0.05 - 1e-9) * 0.05;
        return new EmbutimentoDoPilar(calculado, minimo, adotado, topo, fundo);
    }
}
