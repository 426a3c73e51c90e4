/*
 * Helper objects that the structural window attaches to its form controls, each holding a
 * reference back to the window and working on its state. Most edits replace janela._projeto with a
 * modified copy using record `with` expressions. Some then call ProjetoMudou, some queue a redraw
 * of one calculation step through Adiar, and some do only the replacement. Profile selection runs
 * in one direction: a checkbox or a type panel builds a new set of names, and
 * ListaDaFabrica.AplicarMarcados writes it into PerfisPermitidos. The other classes serve the
 * bridge fraction, the bar table, safety data, the truss, wind coefficients, the budget and the
 * study variation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using NordaVex.Core.Building;
using NordaVex.Structural.Building;
using NordaVex.Structural.Custos;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Design.Fire;
using NordaVex.Structural.Model;
using NordaVex.Structural.Sections;

namespace NordaVex.App.Structural
{
    public partial class JanelaEstrutural : Window
    {
        // ===== A lista de perfis permitidos de um grupo =====
        private sealed partial class ListaDaFabrica
        {
            internal void AplicarMarcados(IEnumerable<string> novos)
            {
                // The set is case-insensitive, so names that differ only in letter case become one
                // entry.
                HashSet<string> conjunto = new HashSet<string>(novos, StringComparer.OrdinalIgnoreCase);
                // marcados is updated in place even when the new selection is empty, because the
                // type panels count and show their checks from this shared set.
                marcados.Clear();
                marcados.UnionWith(conjunto);
                // With an empty selection the screen shows no checks, but the project is not
                // touched and ProjetoMudou is not called. PerfisPermitidos keeps the group's last
                // stored list.
                if (conjunto.Count == 0)
                {
                    refletir();
                    janela.StatusText.Text = "Nenhum perfil marcado para o grupo: marque ao menos um — até lá vale a última lista salva.";
                    return;
                }
                // The project's dictionary is copied into a new case-insensitive one, so the
                // record being replaced keeps its own entries.
                Dictionary<string, IReadOnlyList<string>> permitidos =
                    new Dictionary<string, IReadOnlyList<string>>(janela._projeto.PerfisPermitidos, StringComparer.OrdinalIgnoreCase);
                // A selection that equals the default removes the group's entry rather than
                // storing a copy of the default list.
                if (padrao != null && conjunto.SetEquals(padrao))
                    permitidos.Remove(grupo);
                else
                    permitidos[grupo] = ProfileCatalog.Todos.Where(p => conjunto.Contains(p.Nome)).Select(p => p.Nome).ToList();
                janela._projeto = janela._projeto with { PerfisPermitidos = permitidos };
                // refletir runs before ProjetoMudou so the lists on screen already show the new
                // selection when the rest of the window reacts.
                refletir();
                janela.ProjetoMudou();
            }

            /// <summary>
            /// If padrao is null there is no default list to restore, so the selection is left
            /// as it is.
            /// </summary>
            internal void RestaurarPadrao()
            {
                if (padrao != null)
                    AplicarMarcados(padrao);
            }

            /// <summary>
            /// Collects every profile of every offered type, so the group ends up with the full
            /// list.
            /// </summary>
            internal void MarcarTodos() =>
                AplicarMarcados(oferecidos.SelectMany(t => PerfisDoTipo(t)).Select(p => p.Nome).ToList());

            /// <summary>
            /// An empty selection takes the empty branch of AplicarMarcados, so the stored list
            /// stays as it was.
            /// </summary>
            internal void DesmarcarTodos() => AplicarMarcados(Array.Empty<string>());
        }

        // Um quadro (Expander) por tipo de perfil dentro da lista do grupo
        private sealed class QuadroDoTipo
        {
            public TiposDePerfil tipo;
            public IReadOnlyList<SteelProfile> doTipo;
            public string chave;
            public Expander quadro;
            public ListaDaFabrica selecao;

            /// <summary>
            /// Counts against the shared marcados set, so it reflects the last AplicarMarcados
            /// call.
            /// </summary>
            internal int ContarMarcados() => doTipo.Count(p => selecao.marcados.Contains(p.Nome));

            /// <summary>
            /// Adds the panel key to the window's _listasAbertas while the panel is expanded;
            /// QuadroFechado removes it.
            /// </summary>
            internal void QuadroAberto(object sender, RoutedEventArgs e) => selecao.janela._listasAbertas.Add(chave);

            internal void QuadroFechado(object sender, RoutedEventArgs e) => selecao.janela._listasAbertas.Remove(chave);

            /// <summary>
            /// For example, 3 checked out of 10 profiles of this type shows the type name followed
            /// by "— 3 de 10".
            /// </summary>
            internal void AtualizarCabecalho() =>
                quadro.Header = $"{tipo.Nome()} — {ContarMarcados()} de {doTipo.Count}";

            /// <summary>
            /// Concat can repeat names that are already checked; the set built in AplicarMarcados
            /// collapses the repeats.
            /// </summary>
            internal void MarcarTodosDoTipo() =>
                selecao.AplicarMarcados(selecao.marcados.Concat(doTipo.Select(p => p.Nome)).ToList());

            /// <summary>
            /// Except uses the same case-insensitive comparer as the marcados set, so a name is
            /// removed whatever its letter case.
            /// </summary>
            internal void DesmarcarTodosDoTipo() =>
                selecao.AplicarMarcados(selecao.marcados.Except(doTipo.Select(p => p.Nome), StringComparer.OrdinalIgnoreCase).ToList());
        }

        // A caixa de um perfil dentro do quadro do tipo
        private sealed class CaixaDoPerfil
        {
            public SteelProfile p;
            public CheckBox caixa;
            public QuadroDoTipo quadroDoTipo;

            internal void CaixaAlterada(object sender, RoutedEventArgs e)
            {
                // Works on a copy of the current selection and sends the result through
                // AplicarMarcados, so the change goes through the same path as the bulk actions.
                HashSet<string> marcados = new HashSet<string>(quadroDoTipo.selecao.marcados, StringComparer.OrdinalIgnoreCase);
                // An indeterminate checkbox (null) counts as unchecked and removes the profile.
                if (caixa.IsChecked.GetValueOrDefault())
                    marcados.Add(p.Nome);
                else
                    marcados.Remove(p.Nome);
                quadroDoTipo.selecao.AplicarMarcados(marcados);
            }
        }

        // Fração transversal da ponte: zero ou negativa volta ao automático
        private sealed class AjusteDaPonte
        {
            public double n;

            internal DadosDaPonte Aplicar(DadosDaPonte x) =>
                x with { FracaoTransversal = n > 0 ? n : null };
        }

        // ===== A tabela das barras do pórtico =====
        private sealed class TabelaDeBarras
        {
            public GalpaoCalculado c;
            /// <summary>
            /// Keyed by bar id as (tension, compression). A missing bar yields (0, 0), which the
            /// row shows as "—".
            /// </summary>
            public IReadOnlyDictionary<int, (double, double)> envoltoria;
            public IReadOnlyDictionary<int, double> aproveitamentos;
            public int id;
            public DataGrid grade;
            public JanelaEstrutural janela;

            internal LinhaDeBarra CriarLinha(Barra b)
            {
                ResultadoDaVerificacao verificacao = c.VerificacoesDoPortico.GetValueOrDefault(b.Id);
                (double tracao, double compressao) = envoltoria.GetValueOrDefault(b.Id);
                double aproveitamento = aproveitamentos.GetValueOrDefault(b.Id);
                string grupo = c.Modelo.GrupoDe(b);
                // Forces at or below 1e-6 are shown as "—" rather than as a near-zero number. Taxa
                // keeps the raw ratio, and Aproveitamento holds its text: 0.85 is formatted as 85
                // percent, and zero shows as "—".
                LinhaDeBarra linha = new LinhaDeBarra
                {
                    Id = b.Id,
                    Grupo = grupo.Length > 0 ? grupo : b.Papel == PapelDaBarra.Pilar ? "Pilar" : "",
                    Perfil = b.Perfil.Nome,
                    L = b.Comprimento.ToString("0.00", Pt),
                    Tracao = tracao > 1e-6 ? tracao.ToString("0.#", Pt) : "—",
                    Compressao = compressao > 1e-6 ? compressao.ToString("0.#", Pt) : "—",
                    Taxa = aproveitamento,
                    Aproveitamento = aproveitamento > 0 ? aproveitamento.ToString("P0", Pt) : "—",
                };
                // Uses the bar's own critical check first. A column with no check of its own falls
                // back to the column check in c.Pilar; any other bar shows "—".
                linha.Critica = verificacao?.Critica?.Nome
                    ?? (b.Papel != PapelDaBarra.Pilar ? "—" : c.Pilar?.Critica?.Nome ?? "—");
                return linha;
            }

            internal bool EhABarra(LinhaDeBarra l) => l.Id == id;

            internal void GradeSelecionou(object sender, SelectionChangedEventArgs e)
            {
                // Comparing with _barraEscolhida means re-selecting the bar that is already chosen
                // does not call EscolherBarra again.
                if (grade.SelectedItem is LinhaDeBarra linha && janela._barraEscolhida != linha.Id)
                    janela.EscolherBarra(linha.Id);
            }
        }

        // ===== Durabilidade, incêndio e mezanino =====
        private sealed class FormularioDeSeguranca
        {
            public JanelaEstrutural janela;
            public DadosDoMezanino mz;

            /// <summary>
            /// Only replaces the durability record; each caller then queues the safety step redraw
            /// itself.
            /// </summary>
            internal void AlterarDurabilidade(Func<DadosDeDurabilidade, DadosDeDurabilidade> f)
            {
                janela._projeto = janela._projeto with { Durabilidade = f(janela._projeto.Durabilidade) };
            }

            internal void EscolherClasse(ClasseDeAgressividade c)
            {
                AlterarDurabilidade(x => x with { Classe = c });
                // The redraw goes through Adiar instead of running MostrarEtapa directly inside
                // the control's handler.
                janela.Adiar(() => janela.MostrarEtapa(EtapaDoCalculo.Seguranca));
            }

            internal void EscolherControle(ControleDoCobrimento c)
            {
                AlterarDurabilidade(x => x with { Controle = c });
                janela.Adiar(() => janela.MostrarEtapa(EtapaDoCalculo.Seguranca));
            }

            internal void DefinirAguaCimento(bool v)
            {
                AlterarDurabilidade(x => x with { AguaCimentoAte045 = v });
                janela.Adiar(() => janela.MostrarEtapa(EtapaDoCalculo.Seguranca));
            }

            internal void LigarIncendio(bool v)
            {
                // Switching fire on creates a record with fixed starting values; switching it off
                // sets Incendio to null.
                janela._projeto = janela._projeto with
                {
                    Incendio = v ? new DadosDeIncendio(DivisaoDeOcupacao.J2, null, false, false, false, true, null, MaterialDeProtecao.Nenhum, null) : null
                };
                janela.Adiar(() => janela.MostrarEtapa(EtapaDoCalculo.Seguranca));
            }

            internal void AlterarIncendio(Func<DadosDeIncendio, DadosDeIncendio> f)
            {
                // If fire data is absent, the field is applied to the same starting record that
                // LigarIncendio creates, so the edit creates the record.
                DadosDeIncendio atual = janela._projeto.Incendio
                    ?? new DadosDeIncendio(DivisaoDeOcupacao.J2, null, false, false, false, true, null, MaterialDeProtecao.Nenhum, null);
                janela._projeto = janela._projeto with { Incendio = f(atual) };
            }

            internal void EscolherDivisao(DivisaoDeOcupacao o) => AlterarIncendio(x => x with { Divisao = o });

            internal void DefinirCargaDeIncendio(double n) =>
                AlterarIncendio(x => x with { CargaDeIncendioMJm2 = n > 0 ? n : null });

            internal void DefinirChuveiros(bool v) => AlterarIncendio(x => x with { Chuveiros = v });

            internal void DefinirFachadasDeAcesso(bool v) => AlterarIncendio(x => x with { FachadasDeAcesso = v });

            internal void DefinirLateralmenteAberto(bool v) => AlterarIncendio(x => x with { LateralmenteAberto = v });

            internal void DefinirCoberturaIsenta(bool v) => AlterarIncendio(x => x with { CoberturaIsenta = v });

            /// <summary>
            /// Zero or negative clears the typed value. Otherwise it is rounded to whole minutes
            /// with Math.Round's default to-even rule, so 30.5 becomes 30 and 31.5 becomes 32.
            /// </summary>
            internal void DefinirTrrf(double n) =>
                AlterarIncendio(x => x with { TrrfDigitadoMin = n > 0 ? (int)Math.Round(n) : null });

            internal void EscolherProtecao(MaterialDeProtecao m) => AlterarIncendio(x => x with { Protecao = m });

            internal void DefinirEspessuraDaProtecao(double n) =>
                AlterarIncendio(x => x with { EspessuraDaProtecaoMm = n > 0 ? n : null });

            internal void DefinirFrequenciaCritica(double n)
            {
                // Zero or negative stores null in FrequenciaCriticaHz; the rest of the mezzanine
                // comes from the mz captured in this form.
                janela._projeto = janela._projeto with { Mezanino = mz with { FrequenciaCriticaHz = n > 0 ? n : null } };
            }

            /// <summary>
            /// Writes a title, a summary line with the overall ratio and verdict, one line per
            /// individual check and each warning as an alert.
            /// </summary>
            internal void ExplicarVerificacao(string titulo, ResultadoDaVerificacao v)
            {
                janela.Subtitulo(titulo);
                janela.Explicacao($"{v.Perfil} — {v.Aproveitamento:P0} {(v.Passa ? "OK" : "NÃO PASSA")}.");
                foreach (Verificacao c in v.Verificacoes)
                    janela.Explicacao($"• {c.Nome}: {c.Aproveitamento:P0} — {c.Detalhe}");
                foreach (string aviso in v.Avisos)
                    janela.Alerta("• " + aviso, false, null);
            }
        }

        // ===== A tesoura =====
        private sealed class FormularioDaTesoura
        {
            public JanelaEstrutural janela;
            public TrussParameters t;

            internal void NumeroAlturaNoApoio(string dica)
            {
                // Passes the label, current value, a setter that rewrites the project and the hint
                // to the window's number field builder.
                janela.Numero("Altura no apoio, m", janela._projeto.AlturaNoApoioM,
                    v => janela._projeto = janela._projeto with { AlturaNoApoioM = v }, dica, null, true);
            }

            internal void NumeroAlturaDaTrelica()
            {
                // t supplies only the starting value. The setter reads the current
                // janela._projeto.Tesoura, so truss edits made since the form was built are kept.
                janela.Numero("Altura entre os banzos, m", t.AlturaDaTrelicaM,
                    v => janela._projeto = janela._projeto with { Tesoura = janela._projeto.Tesoura with { AlturaDaTrelicaM = v } },
                    "constante de ponta a ponta; costuma ficar entre 1/15 e 1/10 do vão", null, true);
            }

            internal void DefinirFlechaDoArco(double v) =>
                janela._projeto = janela._projeto with { Tesoura = janela._projeto.Tesoura with { FlechaDoArcoM = v } };

            /// <summary>
            /// Curving the bottom chord is the only truss setter here that also queues a redraw of
            /// the truss step.
            /// </summary>
            internal void DefinirBanzoInferiorCurvo(bool v)
            {
                janela._projeto = janela._projeto with { Tesoura = janela._projeto.Tesoura with { BanzoInferiorCurvo = v } };
                janela.Adiar(() => janela.MostrarEtapa(EtapaDoCalculo.Tesoura));
            }

            /// <summary>
            /// The tooth count is rounded to an integer with Math.Round's to-even rule, so 2.5
            /// becomes 2.
            /// </summary>
            internal void DefinirDentesDoShed(double v) =>
                janela._projeto = janela._projeto with { Tesoura = janela._projeto.Tesoura with { DentesDoShed = (int)Math.Round(v) } };

            internal void DefinirInclinacaoDoVidro(double v) =>
                janela._projeto = janela._projeto with { Tesoura = janela._projeto.Tesoura with { InclinacaoDoVidroGraus = v } };

            internal void DefinirLarguraDoLanternim(double v) =>
                janela._projeto = janela._projeto with { Tesoura = janela._projeto.Tesoura with { LarguraDoLanternimM = v } };

            internal void DefinirAlturaDoLanternim(double v) =>
                janela._projeto = janela._projeto with { Tesoura = janela._projeto.Tesoura with { AlturaDoLanternimM = v } };

            internal void DefinirComprimentoDaMisula(double v) =>
                janela._projeto = janela._projeto with { Tesoura = janela._projeto.Tesoura with { ComprimentoDaMisulaM = v } };

            internal void DefinirComprimentoDaMisulaDaCumeeira(double v) =>
                janela._projeto = janela._projeto with { Tesoura = janela._projeto.Tesoura with { ComprimentoDaMisulaDaCumeeiraM = v } };
        }

        // ===== Edição de um Cpe no quadro do vento =====
        private sealed class EdicaoDeCpe
        {
            public TextBox celula;
            public string textoAntes;
            public VentoDoGalpao vento;
            public CasoDeVento caso;
            public JanelaEstrutural janela;
            public FaceDoVento face;

            internal void Confirmar()
            {
                // Unchanged text leaves the project untouched, whether the edit ends by Enter or
                // by leaving the cell.
                if (celula.Text == textoAntes) return;
                // One cell's value applies to every wind case with the same direction, on the same
                // face.
                List<CasoDeVento> mesmaDirecao = vento.Casos.Where(c => c.Direcao == caso.Direcao).ToList();
                Dictionary<string, double> editados = new Dictionary<string, double>(janela._projeto.CpeEditados);
                // A blank cell removes the overrides for those cases, which brings back the
                // default coefficients.
                if (string.IsNullOrWhiteSpace(celula.Text))
                {
                    foreach (CasoDeVento c in mesmaDirecao)
                        editados.Remove(VentoDoGalpao.ChaveDe(c, face));
                }
                else if (LerNumero(celula.Text, out double valor))
                {
                    // Values outside −5 to +5 put back the previous text and leave the project
                    // unchanged.
                    if (valor < -5 || valor > 5)
                    {
                        celula.Text = textoAntes;
                        janela.StatusText.Text = "Um coeficiente de pressão fica entre −5 e +5; confira o valor.";
                        return;
                    }
                    foreach (CasoDeVento c in mesmaDirecao)
                    {
                        string chave = VentoDoGalpao.ChaveDe(c, face);
                        // A value equal to the case's default, within 1e-9, removes the override
                        // instead of storing it. So typing back the default coefficient leaves
                        // CpeEditados holding only real differences.
                        if (Math.Abs(valor - vento.CpePadrao(face, c)) < 1e-9)
                            editados.Remove(chave);
                        else
                            editados[chave] = valor;
                    }
                }
                else
                {
                    // Text that cannot be read as a number is reverted with no message.
                    celula.Text = textoAntes;
                    return;
                }
                janela._projeto = janela._projeto with { CpeEditados = editados };
                janela.ProjetoMudou();
                janela.Adiar(() => janela.MostrarEtapa(EtapaDoCalculo.Vento));
            }

            internal void CelulaPerdeuFoco(object sender, RoutedEventArgs e) => Confirmar();

            internal void CelulaTeclou(object sender, KeyEventArgs e)
            {
                // Only Enter confirms, and marking it handled stops further processing of that
                // key.
                if (e.Key != Key.Enter) return;
                Confirmar();
                e.Handled = true;
            }
        }

        // ===== O orçamento =====
        private sealed class PainelDoOrcamento
        {
            public OrcamentoDoGalpao o;
            public DataGrid grade;
            public JanelaEstrutural janela;

            /// <summary>
            /// Shows the group's share of the total. A group of 25000 in a total of 100000 shows 25
            /// percent, and a zero total shows 0 percent instead of dividing by zero.
            /// </summary>
            internal string DescreverGrupo((string, double) g) =>
                $"{g.Item1}: R$ {g.Item2:N2} ({(o.Total > 0 ? g.Item2 / o.Total : 0):P0})";

            internal void AdicionarColuna(string titulo, string campo, double largura)
            {
                // The binding path names a property of the row object, and each column gets a
                // fixed width.
                grade.Columns.Add(new DataGridTextColumn
                {
                    Header = titulo,
                    Binding = new Binding(campo),
                    Width = largura,
                });
            }

            /// <summary>
            /// Each save action passes a file filter, a suggested file name and the writer method
            /// to EscolherEGravar.
            /// </summary>
            internal void GravarCsv() =>
                janela.EscolherEGravar("Planilha (*.csv)|*.csv", "Orçamento do galpão.csv", janela.GravarOrcamentoCsv);

            internal void GravarPdf() =>
                janela.EscolherEGravar("PDF (*.pdf)|*.pdf", "Resumo — " + janela.NomeDaObra() + ".pdf", janela.GravarProposta);

            internal void GravarJson() =>
                janela.EscolherEGravar("Quantitativo (*.json)|*.json", "Orçamento — " + janela.NomeDaObra() + ".json", janela.GravarParaOSistemaDeGestao);
        }

        // ===== A variação do estudo =====
        private sealed partial class EdicaoDaVariacao
        {
            public JanelaEstrutural janela;
            public TextBlock contagem;

            /// <summary>
            /// The variation lives in the window's _variacao, not in the project. It does not call
            /// ProjetoMudou, only refreshes the count shown in contagem.
            /// </summary>
            internal void AplicarVariacao(VariacaoDoEstudo nova)
            {
                janela._variacao = nova;
                janela.AtualizarContagem(contagem);
            }

            internal void DefinirVaos(IReadOnlyList<double> lista) =>
                AplicarVariacao(janela._variacao with { VaosEntrePorticos = lista });

            internal void DefinirInclinacoes(IReadOnlyList<double> lista) =>
                AplicarVariacao(janela._variacao with { Inclinacoes = lista });
        }
    }
}
