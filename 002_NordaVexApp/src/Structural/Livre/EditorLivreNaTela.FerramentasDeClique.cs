using NordaVex.App.Rendering3;
using NordaVex.Core.Geometry3;
using NordaVex.Structural.Analysis;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Loads;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;
using SkiaSharp;

namespace NordaVex.App.Structural.Livre;

/// <summary>
/// O editor de estrutura livre — a PONTE entre o ModeloLivre (editavel) e o ModeloLivreCalculado
/// (o que a tela mostra): estado dos ciclos de clique das ferramentas, a malha solida em cache e o
/// resultado que o desenho mostra.
/// </summary>
public sealed partial class EditorLivreNaTela
{
    // ---------- Ferramentas de clique: estender, ligar nos e trelica entre banzos ----------
    #region Ferramentas

    /// <summary>Um clique com as ferramentas de dois tempos: o primeiro escolhe a referencia (limite ou banzo
    /// de cima), os seguintes agem sobre ela.</summary>
    private void PressionarFerramentaNova(double x, double y)
    {
        switch (Ferramenta)
        {
            case FerramentaLivre.Estender:
            {
                (int barra, double ao) = BarraSob(x, y);
                if (barra < 0)
                {
                    Recado = "Clique numa barra.";
                    return;
                }
                BarraLivre clicada = Modelo.Barras[barra];
                Vetor3 inicio = Modelo.Nos[clicada.A].Posicao;
                Vetor3 fim = Modelo.Nos[clicada.B].Posicao;
                if (_limite is not { } limite)
                {
                    _limite = (inicio, fim);
                    Selecionar(NordaVex.Structural.Livre.Selecao.DeBarras([barra]));
                    Recado = "Limite escolhido. Agora clique nas barras que vão até ele (Esc troca o limite).";
                    return;
                }
                // The parameter ao runs from 0 at node A to 1 at node B; for example ao 0.25 on a
                // bar from (0,0,0) to (4,0,0) gives (1,0,0).
                Vetor3 noClique = inicio + ao * (fim - inicio);
                EdicaoLivre? primeiraRecusa = null;
                // The candidates are copied with ToList before the loop, so the list is fixed
                // while edits are applied.
                foreach (int outra in EditorLivre.BarrasSobre(Modelo, limite.Item1, limite.Item2).ToList())
                {
                    // The clicked bar itself is skipped; when every candidate is skipped or
                    // refused, the message below tells which case happened.
                    if (outra == barra) continue;
                    EdicaoLivre edicao = EditorLivre.Estender(Modelo, barra, outra, noClique);
                    if (edicao.Recusa is null)
                    {
                        Aplicar(edicao);
                        Recado = "Feito. Clique na próxima barra, ou Esc.";
                        return;
                    }
                    // Only the first refusal is kept, so the user sees why the nearest-listed
                    // limit bar failed rather than the last one.
                    primeiraRecusa ??= edicao;
                }
                Recado = primeiraRecusa?.Recusa ?? "Essa é a própria barra limite.";
                return;
            }
            case FerramentaLivre.LigarNos:
            {
                int no = NoSob(x, y);
                if (no < 0)
                {
                    Recado = "Clique num nó.";
                    return;
                }
                // A second click on a node already picked removes it, so clicks toggle membership.
                if (!_nosParaLigar.Remove(no)) _nosParaLigar.Add(no);
                Selecionar(NordaVex.Structural.Livre.Selecao.DeNos(_nosParaLigar));
                Recado = $"{_nosParaLigar.Count} nó(s). Enter liga {(LigarEmLeque ? "em leque" : "em sequência")}; Esc desiste.";
                return;
            }
            case FerramentaLivre.Trelica:
            {
                int banzo = BarraSob(x, y).Item1;
                if (banzo < 0)
                {
                    Recado = "Clique numa barra (um banzo).";
                    return;
                }
                BarraLivre clicado = Modelo.Barras[banzo];
                Vetor3 inicio = Modelo.Nos[clicado.A].Posicao;
                Vetor3 fim = Modelo.Nos[clicado.B].Posicao;
                if (_banzoDeCima is not { } deCima)
                {
                    _banzoDeCima = (inicio, fim);
                    Selecionar(NordaVex.Structural.Livre.Selecao.DeBarras([banzo]));
                    Recado = "Agora o banzo de baixo.";
                    return;
                }
                // The top chord is found again by its midpoint, within 0.0001, because edits
                // between the two clicks can renumber bars; the stored index could point at
                // another bar.
                int cima = EditorLivre.BarraPor(Modelo, 0.5 * (deCima.Item1 + deCima.Item2), 0.0001);
                // Cleared before the check so a failed lookup also restarts the cycle from the top
                // chord.
                _banzoDeCima = null;
                if (cima < 0)
                {
                    Recado = "O banzo de cima não existe mais: comece de novo.";
                    return;
                }
                // Both templates use nodes 0 and 0 only to carry role and group; TrelicaEntre
                // receives them as templates for the new members.
                var montante = new BarraLivre(0, 0) { Papel = PapelLivre.Montante, Grupo = GrupoPara(PapelLivre.Montante) };
                var diagonal = new BarraLivre(0, 0) { Papel = PapelLivre.Diagonal, Grupo = GrupoPara(PapelLivre.Diagonal) };
                if (Aplicar(EditorLivre.TrelicaEntre(Modelo, cima, banzo, Partes, PadraoDaTrelica, montante, diagonal)))
                    Recado = $"Treliça de {Partes} painéis ({NomeDoPadrao(PadraoDaTrelica)}). Clique no próximo banzo de cima, ou Esc.";
                return;
            }
        }
    }

    /// <summary>O grupo da primeira barra que ja tem esse papel; sem nenhuma, "Montantes" ou "Diagonais".</summary>
    private string GrupoPara(PapelLivre papel) =>
        Modelo.Barras.Where(b => b.Papel == papel).Select(ModeloLivre.GrupoEfetivo).FirstOrDefault()
        ?? (papel == PapelLivre.Montante ? "Montantes" : "Diagonais");

    /// <summary>Enter na ferramenta de ligar: liga os nos clicados (ou, com menos de dois, os da selecao na
    /// ordem da fila). false: a ferramenta nao e essa.</summary>
    public bool ConfirmarLigacao()
    {
        if (Ferramenta != FerramentaLivre.LigarNos) return false;
        // With fewer than two clicked nodes, the current selection is used instead, in the order
        // given by NaOrdemDaFila.
        IReadOnlyList<int> nos = _nosParaLigar.Count >= 2
            ? _nosParaLigar.ToList()
            : EditorLivre.NaOrdemDaFila(Modelo, Selecao.Nos);
        // The clicked list is emptied before the count check, so even a refused Enter starts a
        // fresh pick.
        _nosParaLigar.Clear();
        if (nos.Count < 2)
        {
            Recado = "Clique pelo menos dois nós.";
            Redesenhar?.Invoke();
            return true;
        }
        if (Aplicar(EditorLivre.LigarNos(Modelo, nos, LigarEmLeque, Molde)))
            Recado = $"{Selecao.Barras.Count} barra(s) nova(s). Clique outros nós, ou Esc.";
        return true;
    }

    /// <summary>Medir: o primeiro clique guarda o ponto; o segundo mostra a distancia, os deltas e a inclinacao.</summary>
    private void UsarPontoDaMedida(Vetor3 ponto)
    {
        _guia = null;
        if (_medirDe is not { } de)
        {
            _medirDe = ponto;
            _medida = null;
            Recado = "Agora o segundo ponto.";
            return;
        }
        _medirDe = null;
        _medida = (de, ponto);
        Vetor3 d = ponto - de;
        // The slope is taken against the XY plane; for example d = (3, 4, 5) gives horizontal 5
        // and atan2(5, 5) = 45°.
        double horizontal = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        // Atan2 keeps the sign of dz, but only the absolute angle is shown below.
        double inclinacao = Math.Atan2(d.Z, horizontal) * 180d / Math.PI;
        TextoDaMedida = $"{d.Comprimento.ToString("0.###", Pt)} m  (dx {d.X.ToString("0.###", Pt)} · dy {d.Y.ToString("0.###", Pt)} · "
            + $"dz {d.Z.ToString("0.###", Pt)}; {Math.Abs(inclinacao).ToString("0.#", Pt)}° com a horizontal)";
        Recado = "Medida: " + TextoDaMedida + ". Clique o próximo primeiro ponto.";
    }
    #endregion

    // ---------- O solido: as barras visiveis com o perfil de cada grupo ----------
    #region Solido

    /// <summary>A malha das barras visiveis com os seus perfis; refeita so quando o modelo ou os perfis dos
    /// grupos mudam.</summary>
    private Mesh3 MalhaSolida()
    {
        // Reused only while both the model and the group profile map are the very same instances;
        // edits must replace Modelo or PerfisDosGrupos, not mutate them, or the cached mesh goes
        // stale.
        if (_malhaSolida is not null && _chaveDaMalha is { } chave
            && ReferenceEquals(chave.Item1, Modelo) && ReferenceEquals(chave.Item2, PerfisDosGrupos))
            return _malhaSolida;

        ModeloLivre modelo = Modelo;
        var quadro = new Frame3D();
        List<No3D> nos = modelo.Nos.Select(n => quadro.AcrescentarNo(n.X, n.Y, n.Z, null, "")).ToList();
        var perfis = new Dictionary<string, SteelProfile?>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < modelo.Barras.Count; i++)
        {
            if (!BarraVisivel(i)) continue;
            BarraLivre barra = modelo.Barras[i];
            string grupo = ModeloLivre.GrupoEfetivo(barra);
            // Each group's profile is resolved once per rebuild, including a null result, so
            // groups without a profile are not searched again.
            if (!perfis.TryGetValue(grupo, out SteelProfile? perfil))
            {
                GrupoLivre? doGrupo = modelo.Grupos.FirstOrDefault(g => string.Equals(g.Nome, grupo, StringComparison.OrdinalIgnoreCase));
                // Concrete groups prefer the computed profile when it is a concrete one; otherwise
                // an equivalent is built, with 0.3 used for any missing BM or HM.
                if (doGrupo?.Concreto is { } concreto)
                {
                    SteelProfile? calculado = Calculado?.Perfis.GetValueOrDefault(grupo);
                    perfil = calculado is not null && PilarDeConcretoLivre.EhDeConcreto(calculado)
                        ? calculado
                        : PilarDeConcretoLivre.Equivalente(concreto, concreto.BM ?? 0.3, concreto.HM ?? 0.3, modelo.Opcoes.SegundaOrdem);
                }
                else
                {
                    string? nome = PerfisDosGrupos?.GetValueOrDefault(grupo);
                    perfil = nome is not null ? CalculoLivre.PerfilPeloNome(nome, modelo.Opcoes) : null;
                    // Order of precedence is the chosen name, then the group's fixed profile, then
                    // the first candidate for the group or for a default group of the bar's role.
                    if (perfil is null && doGrupo?.PerfilFixo is { } fixo)
                        perfil = CalculoLivre.PerfilPeloNome(fixo, modelo.Opcoes);
                    perfil ??= CalculoLivre.Candidatos(doGrupo ?? GrupoLivre.PadraoDo(barra.Papel, grupo), modelo.Opcoes, true).FirstOrDefault();
                }
                perfis[grupo] = perfil;
            }
            // Bars with no profile, or with ends closer than 1e-9, are left out of the mesh.
            if (perfil is null || (nos[barra.A].Posicao - nos[barra.B].Posicao).Comprimento < 1e-9) continue;
            quadro.AcrescentarBarra(nos[barra.A], nos[barra.B], perfil, PapelDaBarra.Outro, CalculoLivre.Referencia(modelo, barra));
        }
        _malhaSolida = Galpao3DSolido.MontarBarras(quadro.Barras);
        _chaveDaMalha = (modelo, PerfisDosGrupos);
        return _malhaSolida;
    }

    /// <summary>O solido so vale na vista 3D.</summary>
    private bool DesenhandoSolido => Solido && Vista.Modo == ModoDaVista.TresD;

    private void DesenharSolido(SKCanvas canvas, float largura, float altura, CoresDoEditor cores)
    {
        // The three channels sum to at most 765; above 384, about half, the background counts as
        // light.
        bool fundoClaro = cores.Fundo.Red + cores.Fundo.Green + cores.Fundo.Blue > 384;
        SceneRenderer3.Desenhar(canvas, MalhaSolida(), Vista.Camera, largura, altura, Modo3D.Sombreado, fundoClaro, false, null,
            Galpao3DSolido.Cor, Galpao3DSolido.CorDaAresta, true);
    }
    #endregion

    // ---------- Uma coisa nova na mao (Importar): as barras da paleta entram ao redor do clique ----------
    #region Inserir (Importar uma coisa pronta)

    /// <summary>A coisa que a paleta pos na mao — entra no modelo no ponto onde a pessoa clicar.
    /// null: nao ha nada para colocar.</summary>
    public ModeloLivre? ParaInserir { get; private set; }

    /// <summary>Giro, em GRAUS, em torno do Z (antes de pousar no ponto). O clique em GIRAR gira 90.</summary>
    public double GiroDaInsercao { get; set; }

    /// <summary>Pede o ponto para inserir o que a paleta acabou de instalar.</summary>
    public void PrepararInsercao(ModeloLivre modelo, string nome)
    {
        ParaInserir = modelo;
        NomeDoInserido = nome;
        Ferramenta = FerramentaLivre.Inserir;
    }

    /// <summary>Troca o que esta na mao, sem mudar o nome nem a ferramenta.</summary>
    public void TrocarOQueInserir(ModeloLivre modelo)
    {
        ParaInserir = modelo;
        Redesenhar?.Invoke();
    }

    /// <summary>Gira o que vai ser inserido 90° em torno do Z.</summary>
    public void GirarInsercao90()
    {
        // The modulo keeps the angle in 0 to 270 as long as it starts in that range; four clicks
        // return to 0.
        GiroDaInsercao = (GiroDaInsercao + 90d) % 360;
        Recado = $"Giro de {GiroDaInsercao:0}°.";
        Redesenhar?.Invoke();
    }

    private Transformacao3 TransformacaoDaInsercao(Vetor3 onde)
    {
        // Rotation is about the origin first and the translation is set afterwards, so the piece
        // turns about its own origin and then lands on the clicked point.
        Transformacao3 t = Transformacao3.Rotacao(Vetor3.Zero, Vetor3.EixoZ, GiroDaInsercao * Math.PI / 180d);
        return t with { T = onde };
    }

    private void UsarPontoDaInsercao(Vetor3 ponto)
    {
        _guia = null;
        // Without something in hand the click does nothing and leaves Recado unchanged.
        if (ParaInserir is null) return;
        if (Aplicar(EditorLivre.Inserir(Modelo, ParaInserir, ponto, GiroDaInsercao)))
            Recado = NomeDoInserido + " inserido em (" + Coordenadas(ponto) + "). Clique outro ponto para mais um, ou Esc.";
    }
    #endregion

    // ---------- O resultado na mao ----------
    #region Resultado do desenho
    /// <summary>O ModeloLivreCalculado do estado atual; null enquanto nao ha calculo.</summary>
    public ModeloLivreCalculado? Calculado { get; set; }

    /// <summary>O indice do resultado escolhido para mostrar. null (ou fora da lista): mostra o primeiro
    /// resultado do estado limite que o desenho pede.</summary>
    public int? CombinacaoDoResultado { get; set; }

    public ResultadoDaAnalise3D? CombinacaoMostrada(ModeloLivreCalculado c)
    {
        int? escolhido = CombinacaoDoResultado;
        // A stored index outside the current list is ignored rather than thrown on, since results
        // can shrink after a new calculation.
        if (escolhido is int i && i >= 0 && i < c.Resultados.Count) return c.Resultados[i];
        // The deformed shape is drawn from the stiffness limit state; every other result uses the
        // resistance one.
        EstadoLimite estado = Resultado == ResultadoNoDesenho.Deformada ? EstadoLimite.Servico : EstadoLimite.Ultimo;
        // null comes back when no result is of that limit state.
        return c.Resultados.FirstOrDefault(r => r.Combinacao.Estado == estado);
    }

    /// <summary>O esforco interno da secao que o desenho mostra, em kN ou kN·m.</summary>
    private double Valor(SecaoDaBarra3D s) => Resultado switch
    {
        ResultadoNoDesenho.Normal => s.N,
        ResultadoNoDesenho.Cortante => s.Vy,
        ResultadoNoDesenho.MomentoForte => s.Mz,
        ResultadoNoDesenho.MomentoFraco => s.My,
        _ => 0,
    };

    /// <summary>
    /// Moments are in kN·m; normal and shear forces, and any other result, are labelled kN.
    /// </summary>
    private string Unidade => Resultado is ResultadoNoDesenho.MomentoForte or ResultadoNoDesenho.MomentoFraco ? "kN·m" : "kN";
    #endregion
}
