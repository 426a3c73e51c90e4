using System.Windows;
using NordaVex.Structural.Design.Ancoragem;

namespace NordaVex.App.Structural.Ancoragem;

public partial class JanelaDaAncoragem
{
    /// <summary>O formulário da ligação, remontado inteiro a cada mudança que troca os campos: a obra, a fixação,
    /// o chumbador, as posições, a chapa, o concreto e os esforços. Os comprimentos na tela vão em mm.</summary>
    private void MontarFormulario()
    {
        Formulario.Children.Clear();
        var l = _ligacao;
        _campos.Titulo("Obra");
        _campos.Texto("Obra", _obra, v => { _obra = v; AtualizarTitulo(); });
        _campos.Texto("Cliente", _cliente, v => { _cliente = v; AtualizarTitulo(); });
        _campos.Texto("Responsável", _responsavel, v => { _responsavel = v; AtualizarTitulo(); });

        _campos.Titulo("Fixação");
        string[] fixacoes = [FixacaoChapa, FixacaoPinos, FixacaoBarras];
        var fixacao = l.Inserto is null ? FixacaoChapa : l.Chumbador.PinoSoldado ? FixacaoPinos : FixacaoBarras;
        _campos.Escolha("Como a peça se fixa", fixacoes, fixacao, f => f, TrocarFixacao, "", 320);
        if (l.Inserto is { } inserto)
            FormularioDoInserto(inserto, l.Chumbador);
        else
        {
            _campos.Escolha("Chumbador", Enum.GetValues<TipoDeChumbador>(), l.Chumbador.Tipo, NomeDoTipo, TrocarTipo, "", 320);
            if (l.Chumbador.PosInstalado)
            {
                // Só os produtos completos do cadastro entram na conta.
                var produtos = _cadastro.Where(p => p.Tipo == l.Chumbador.Tipo && p.Problema() is null).ToList();
                _campos.Escolha("Produto", produtos, produtos.FirstOrDefault(p => Math.Abs(p.Diametro - l.Chumbador.Diametro) < 1e-9 && Math.Abs(p.Hef - l.Chumbador.Hef) < 1e-9),
                    p => $"{p.Fabricante} {p.Linha} {p.Modelo}".Trim(),
                    p => Mudar(_ligacao with { Chumbador = Chumbador.DoProduto(p) }, remontar: true),
                    "os produtos vêm do cadastro (Produtos…)", 320);
            }
            else
                FormularioDoMoldado(l.Chumbador);
        }

        _campos.Titulo("Posições");
        _campos.Marcar("Em grade", _emGrade, v => { _emGrade = v; if (v) AplicarGrade(); Dispatcher.BeginInvoke(MontarFormulario); });
        if (_emGrade)
        {
            _campos.Numero("Colunas (em x)", _nx, v => { if (v is not >= 1) return "Ao menos uma coluna."; _nx = (int)Math.Round(v.Value); AplicarGrade(); return null; });
            _campos.Numero("Linhas (em y)", _ny, v => { if (v is not >= 1) return "Ao menos uma linha."; _ny = (int)Math.Round(v.Value); AplicarGrade(); return null; });
            _campos.Numero("Espaçamento em x (mm)", _sx * 1000, v => { if (Positivo(v, "O espaçamento") is { } erro) return erro; _sx = v!.Value / 1000; AplicarGrade(); return null; });
            _campos.Numero("Espaçamento em y (mm)", _sy * 1000, v => { if (Positivo(v, "O espaçamento") is { } erro) return erro; _sy = v!.Value / 1000; AplicarGrade(); return null; });
        }
        else
        {
            var texto = string.Join("\n", l.Posicoes.Select(p => $"{p.X * 1000:0.#}; {p.Y * 1000:0.#}"));
            var caixa = _campos.Texto("Coordenadas x; y (mm), uma por linha", texto, LerPosicoes);
            caixa.AcceptsReturn = true;
            caixa.MinHeight = 80;
        }

        _campos.Titulo("Chapa");
        _campos.Numero("Largura (mm)", l.Chapa.Largura * 1000, v => { if (Positivo(v, "A largura") is { } erro) return erro; MudarChapa(c => c with { Largura = v!.Value / 1000 }); return null; });
        _campos.Numero("Altura (mm)", l.Chapa.Altura * 1000, v => { if (Positivo(v, "A altura") is { } erro) return erro; MudarChapa(c => c with { Altura = v!.Value / 1000 }); return null; });
        _campos.Numero("Espessura (mm)", l.Chapa.Espessura * 1000, v => { if (Positivo(v, "A espessura") is { } erro) return erro; MudarChapa(c => c with { Espessura = v!.Value / 1000 }); return null; });

        _campos.Titulo("Concreto");
        _campos.Numero("fck (MPa)", l.Concreto.Fck / 1000, v => { if (Positivo(v, "O fck") is { } erro) return erro; Mudar(_ligacao with { Concreto = _ligacao.Concreto with { Fck = v!.Value * 1000 } }); return null; });
        _campos.Numero("Espessura do elemento (mm)", l.Concreto.Espessura * 1000, v => { if (Positivo(v, "A espessura") is { } erro) return erro; Mudar(_ligacao with { Concreto = _ligacao.Concreto with { Espessura = v!.Value / 1000 } }); return null; });
        _campos.Marcar("Concreto fissurado", l.Concreto.Fissurado, v => Mudar(_ligacao with { Concreto = _ligacao.Concreto with { Fissurado = v } }), "o lado seguro, salvo se a peça estiver comprimida em serviço");
        Borda("Borda em −x (mm; vazio: longe)", l.Concreto.BordaXNegativa, (c, d) => c with { BordaXNegativa = d });
        Borda("Borda em +x (mm; vazio: longe)", l.Concreto.BordaXPositiva, (c, d) => c with { BordaXPositiva = d });
        Borda("Borda em −y (mm; vazio: longe)", l.Concreto.BordaYNegativa, (c, d) => c with { BordaYNegativa = d });
        Borda("Borda em +y (mm; vazio: longe)", l.Concreto.BordaYPositiva, (c, d) => c with { BordaYPositiva = d });

        _campos.Titulo("Esforços de cálculo");
        var e = l.Esforcos;
        _campos.Numero("N (kN; tração +)", e.N, v => { MudarEsforcos(x => x with { N = v ?? 0 }); return null; });
        _campos.Numero("Vx (kN)", e.Vx, v => { MudarEsforcos(x => x with { Vx = v ?? 0 }); return null; });
        _campos.Numero("Vy (kN)", e.Vy, v => { MudarEsforcos(x => x with { Vy = v ?? 0 }); return null; });
        _campos.Numero("Mx (kN·m)", e.Mx, v => { MudarEsforcos(x => x with { Mx = v ?? 0 }); return null; });
        _campos.Numero("My (kN·m)", e.My, v => { MudarEsforcos(x => x with { My = v ?? 0 }); return null; });
        _campos.Numero("Mz (kN·m)", e.Mz, v => { MudarEsforcos(x => x with { Mz = v ?? 0 }); return null; });
    }
}
