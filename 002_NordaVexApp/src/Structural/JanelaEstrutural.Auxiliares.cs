/*
 * Small helper objects hold the state that the structural window's event handlers and background
 * jobs need. Each one keeps references to the window, the truss editor or a few controls, and
 * exposes methods that are attached as handlers or passed as delegates. Most handlers replace the
 * window's project record with a `with` copy and then call `ProjetoMudou`, schedule an editor
 * rebuild, or defer work through `janela.Adiar`. Bar and node edits are sent to `EditorDeTesoura`
 * rather than written here. Other classes run the shed and spatial calculations off the UI thread
 * and write the export package file by file.
 */
using System.Linq;

namespace NordaVex.App.Structural
{
    public partial class JanelaEstrutural : System.Windows.Window
    {
        private sealed partial class Rotulos
        {
            /// <summary>
            /// Returns a long label for categories A, B and C. Any other category falls back to
            /// `PonteRolante.Nome`, and a null name becomes an empty string, so the caller never
            /// gets null.
            /// </summary>
            internal string RotuloDaCategoria(NordaVex.Structural.Building.CategoriaDeFadiga c)
            {
                switch (c)
                {
                    case NordaVex.Structural.Building.CategoriaDeFadiga.A:
                        return "A — metal-base laminado, sem solda";
                    case NordaVex.Structural.Building.CategoriaDeFadiga.B:
                        return "B — soldas longitudinais contínuas (perfil soldado)";
                    case NordaVex.Structural.Building.CategoriaDeFadiga.C:
                        return "C — enrijecedor soldado na alma (o usual)";
                    default:
                        return NordaVex.Structural.Building.PonteRolante.Nome(c) ?? "";
                }
            }

            /// <summary>
            /// Reads the row's `Taxa` so it can be passed as a selector delegate.
            /// </summary>
            internal double TaxaDaLinha(JanelaEstrutural.LinhaDeBarra l)
            {
                return l.Taxa;
            }
        }

        /// <summary>
        /// Connects the truss editor to the window. `AoMudarGeometria` runs when the editor's
        /// geometry changes, and `AoAtualizarEditor` runs when only its view or undo state changes.
        /// </summary>
        private sealed class EdicaoDaTesoura
        {
            public JanelaEstrutural janela;
            public EditorDeTesoura editor;

            internal void AoMudarGeometria()
            {
                // Copies the editor's current geometry into the project as the custom truss. The
                // project is a record, so this builds a new one and leaves the old one as it was.
                janela._projeto = janela._projeto with
                {
                    TesouraPersonalizada = editor.Geometria
                };
                // The project is notified first, and the editor rebuild is scheduled after it, so
                // the rebuild works on the updated project.
                janela.ProjetoMudou();
                janela.AgendarRemontarDoEditor();
            }

            internal void AoAtualizarEditor()
            {
                janela.Desenho.InvalidateVisual();
                // The status bar is changed only when the editor has a message, so an empty
                // message leaves the previous status in place.
                if (editor.Recado.Length > 0)
                {
                    janela.StatusText.Text = editor.Recado;
                }

                // The undo and redo buttons may not exist yet, so each one is checked for null
                // before it is enabled or disabled to match the editor.
                if (janela._botaoDesfazer != null)
                {
                    janela._botaoDesfazer.IsEnabled = editor.PodeDesfazer;
                }

                if (janela._botaoRefazer != null)
                {
                    janela._botaoRefazer.IsEnabled = editor.PodeRefazer;
                }
            }
        }

        private sealed class PartesDoEditor
        {
            public EditorDeTesoura editor;

            /// <summary>
            /// Rounds the slider value and limits it to between 2 and `TetoDoHistorico`. For
            /// example, 3.6 becomes 4 and 1.2 becomes 1, which is then raised to 2. `Math.Round`
            /// rounds halves to even, so 2.5 becomes 2.
            /// </summary>
            internal void DefinirPartes(double v)
            {
                editor.Partes = System.Math.Clamp((int)System.Math.Round(v), 2, TetoDoHistorico);
            }

            internal void DefinirEspecieNova(NordaVex.Core.Building.EspecieDeBarra e)
            {
                editor.EspecieNova = e;
            }
        }

        /// <summary>
        /// Works on a multi-bar selection. `g` is the geometry to read from, `barras` holds the
        /// selected bar indices, and changes go through `editor`.
        /// </summary>
        private sealed class SelecaoDeBarras
        {
            public NordaVex.Core.Building.TrussGeometry g;
            public EditorDeTesoura editor;
            public System.Collections.Generic.List<int> barras;
            public JanelaEstrutural janela;

            /// <summary>
            /// Returns true when the index is below the bar count. It is used to filter indices
            /// before `g.Barras[i]` is read.
            /// </summary>
            internal bool BarraExiste(int i)
            {
                return i < g.Barras.Count;
            }

            /// <summary>
            /// Returns true when the index is below the node count of `g`.
            /// </summary>
            internal bool NoExiste(int i)
            {
                return i < g.Nos.Count;
            }

            internal NordaVex.Core.Building.EspecieDeBarra EspecieDa(int i)
            {
                return g.Barras[i].Especie;
            }

            internal void TrocarEspecie(NordaVex.Core.Building.EspecieDeBarra e)
            {
                editor.TrocarEspecie((System.Collections.Generic.IEnumerable<int>)barras, e);
            }

            internal string GrupoDa(int i)
            {
                return g.Barras[i].GrupoEfetivo;
            }

            /// <summary>
            /// Sets hinges at both ends of every selected bar in one call to `AlterarBarras`.
            /// </summary>
            internal void RotularTudo()
            {
                editor.AlterarBarras(barras, x => x with
                {
                    RotulaNoInicio = true,
                    RotulaNoFim = true
                });
            }

            /// <summary>
            /// Clears both end hinges on every selected bar in one call.
            /// </summary>
            internal void DesrotularTudo()
            {
                editor.AlterarBarras(barras, x => x with
                {
                    RotulaNoInicio = false,
                    RotulaNoFim = false
                });
            }

            internal bool EhEnvoltoria(int i)
            {
                return g.Barras[i].Envoltoria;
            }

            internal bool NaoEhEnvoltoria(int i)
            {
                return !g.Barras[i].Envoltoria;
            }
        }

        private sealed class EdicaoDoGrupo
        {
            public System.Windows.Controls.ComboBox grupo;
            public System.Collections.Generic.List<string> grupos;
            public System.Windows.Controls.CheckBox caixa;
            public JanelaEstrutural.SelecaoDeBarras selecao;
            public System.Func<NordaVex.Core.Building.TrussBar, NordaVex.Core.Building.TrussBar> alterarEnvoltoria;

            /// <summary>
            /// Writes the group name typed in the combo box to every selected bar.
            /// </summary>
            internal void AplicarGrupo()
            {
                string nome = (grupo.Text ?? "").Trim();
                // Stops when the name is blank. It also stops when the selection has exactly one
                // group and the name is that group, since nothing would change. `&&` binds tighter
                // than `||`, so the single-group test is one condition.
                if (nome.Length == 0 || grupos.Count == 1 && nome == grupos[0])
                {
                    return;
                }

                // When a bar's new name matches the default group of its species (ignoring case),
                // an empty string is stored, so the bar goes back to its default group instead of
                // keeping a fixed name.
                selecao.editor.AlterarBarras(selecao.barras, x => x with
                {
                    Grupo = string.Equals(nome, NordaVex.Core.Building.GruposDaTesoura.DaEspecie(x.Especie), System.StringComparison.OrdinalIgnoreCase) ? "" : nome
                });
            }

            internal void AoPerderFoco(object a, System.Windows.RoutedEventArgs b)
            {
                AplicarGrupo();
            }

            /// <summary>
            /// A chosen item is copied into the text box before the group is applied, because
            /// `AplicarGrupo` reads `grupo.Text`.
            /// </summary>
            internal void AoEscolherGrupo(object a, System.Windows.Controls.SelectionChangedEventArgs b)
            {
                if (grupo.SelectedItem is string escolhido)
                {
                    grupo.Text = escolhido;
                    AplicarGrupo();
                }
            }

            internal void AoTeclarNoGrupo(object a, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    AplicarGrupo();
                }
            }

            /// <summary>
            /// The delegate is created on first use and kept in `alterarEnvoltoria`.
            /// `ComEnvoltoria` still reads the check box each time it runs, so the cached delegate
            /// always applies the current state.
            /// </summary>
            internal void AoMarcarEnvoltoria(object a, System.Windows.RoutedEventArgs b)
            {
                selecao.editor.AlterarBarras(selecao.barras, alterarEnvoltoria ??= ComEnvoltoria);
            }

            /// <summary>
            /// Copies the bar with `Envoltoria` set from the check box. An indeterminate (null)
            /// state counts as false.
            /// </summary>
            internal NordaVex.Core.Building.TrussBar ComEnvoltoria(NordaVex.Core.Building.TrussBar x)
            {
                return x with
                {
                    Envoltoria = caixa.IsChecked.GetValueOrDefault()
                };
            }
        }

        private sealed class FixacaoDoPerfil
        {
            public string gr;
            public JanelaEstrutural.EdicaoDoGrupo edicao;

            /// <summary>
            /// Fixes profile `p` for group `gr`, or removes the fixed profile when `p` is null.
            /// </summary>
            internal void FixarPerfil(NordaVex.Structural.Sections.SteelProfile p)
            {
                JanelaEstrutural janela = edicao.selecao.janela;
                // The fixed profiles are copied into a new dictionary that ignores case, so group
                // names that differ only in case point to the same entry. The old project's
                // dictionary is not changed.
                System.Collections.Generic.Dictionary<string, NordaVex.Structural.Sections.SteelProfile> fixos = new System.Collections.Generic.Dictionary<string, NordaVex.Structural.Sections.SteelProfile>(janela._projeto.PerfisFixos, System.StringComparer.OrdinalIgnoreCase);
                if (p == null)
                {
                    fixos.Remove(gr);
                }
                else
                {
                    fixos[gr] = p;
                }

                janela._projeto = janela._projeto with
                {
                    PerfisFixos = fixos
                };
                // The new fixed-profile map is stored in the project and then an editor rebuild is
                // scheduled.
                janela.AgendarRemontarDoEditor();
            }
        }

        /// <summary>
        /// Edits a single node. `p` holds the node's position when the panel was built, and `x` and
        /// `y` are the coordinate text boxes.
        /// </summary>
        private sealed class EdicaoDoNo
        {
            public System.Windows.Controls.TextBox x;
            public System.Windows.Controls.TextBox y;
            public NordaVex.Core.Geometry.Point2 p;
            public EditorDeTesoura editor;
            public int no;
            public JanelaEstrutural janela;

            /// <summary>
            /// Moves the node to the coordinates typed in the boxes. Nothing happens if either
            /// value cannot be read as a number.
            /// </summary>
            internal void MoverNo()
            {
                if (!JanelaEstrutural.LerNumero(x.Text, out double novoX) || !JanelaEstrutural.LerNumero(y.Text, out double novoY))
                {
                    return;
                }

                // If both coordinates are within 1e-9 of the stored position, nothing is done.
                // This means leaving a box without editing it does not start a move. For example,
                // (2, 3) typed over (2, 3) is ignored.
                if (System.Math.Abs(novoX - p.X) < 1e-9 && System.Math.Abs(novoY - p.Y) < 1e-9)
                {
                    return;
                }

                // `MoverNoPara` returns a message for the status bar, or null, in which case the
                // status is left as it is.
                string recado = editor.MoverNoPara(no, new NordaVex.Core.Geometry.Point2(novoX, novoY));
                if (recado != null)
                {
                    janela.StatusText.Text = recado;
                }
            }

            /// <summary>
            /// Leaving either box or pressing Enter in it runs the same move, and each run reads
            /// both boxes.
            /// </summary>
            internal void AoSairDeX(object a, System.Windows.RoutedEventArgs b)
            {
                MoverNo();
            }

            internal void AoSairDeY(object a, System.Windows.RoutedEventArgs b)
            {
                MoverNo();
            }

            internal void AoTeclarEmX(object a, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    MoverNo();
                }
            }

            internal void AoTeclarEmY(object a, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    MoverNo();
                }
            }

            /// <summary>
            /// Sends a purlin toggle for this node to the editor.
            /// </summary>
            internal void AoAlternarTerca(object a, System.Windows.RoutedEventArgs b)
            {
                editor.AlternarTerca(no);
            }

            /// <summary>
            /// Tests whether a bar touches this node. The test is exposed twice, under two names,
            /// so it can be passed as a predicate in two places.
            /// </summary>
            internal bool BarraTocaNo(NordaVex.Core.Building.TrussBar b)
            {
                return b.Toca(no);
            }

            internal bool BarraDaListaTocaNo(NordaVex.Core.Building.TrussBar b)
            {
                return b.Toca(no);
            }

            internal void Unir()
            {
                editor.Unir(no);
            }
        }

        /// <summary>
        /// Edits a single bar `i`. `b` is the bar as it was when the panel was built, and
        /// `noPortico` is the matching bar in the frame results.
        /// </summary>
        private sealed class EdicaoDaBarra
        {
            public EditorDeTesoura editor;
            public int i;
            public System.Windows.Controls.ComboBox grupo;
            public NordaVex.Core.Building.TrussBar b;
            public System.Windows.Controls.CheckBox inicio;
            public System.Windows.Controls.CheckBox fim;
            public JanelaEstrutural janela;
            public int noPortico;
            public System.Func<NordaVex.Core.Building.TrussBar, NordaVex.Core.Building.TrussBar> alterarInicio;
            public System.Func<NordaVex.Core.Building.TrussBar, NordaVex.Core.Building.TrussBar> alterarFim;

            internal void TrocarEspecie(NordaVex.Core.Building.EspecieDeBarra e)
            {
                editor.TrocarEspecie(i, e);
            }

            /// <summary>
            /// The typed name is compared with the bar's effective group using an exact,
            /// case-sensitive comparison. A name that matches the species default (ignoring case)
            /// is stored as empty.
            /// </summary>
            internal void AplicarGrupo()
            {
                string nome = (grupo.Text ?? "").Trim();
                if (nome.Length == 0 || string.Equals(nome, b.GrupoEfetivo, System.StringComparison.Ordinal))
                {
                    return;
                }

                string gravado = string.Equals(nome, NordaVex.Core.Building.GruposDaTesoura.DaEspecie(b.Especie), System.StringComparison.OrdinalIgnoreCase) ? "" : nome;
                // Only bar `i` is changed, and its other fields are kept by the `with` copy.
                editor.AlterarBarra(i, x => x with
                {
                    Grupo = gravado
                });
            }

            internal void AoPerderFoco(object a, System.Windows.RoutedEventArgs c)
            {
                AplicarGrupo();
            }

            internal void AoEscolherGrupo(object a, System.Windows.Controls.SelectionChangedEventArgs c)
            {
                if (grupo.SelectedItem is string escolhido)
                {
                    grupo.Text = escolhido;
                    AplicarGrupo();
                }
            }

            internal void AoTeclarNoGrupo(object a, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    AplicarGrupo();
                }
            }

            /// <summary>
            /// Each end hinge has its own delegate, created on first use and cached. The delegate
            /// reads its check box when it runs.
            /// </summary>
            internal void AoMarcarInicio(object a, System.Windows.RoutedEventArgs c)
            {
                editor.AlterarBarra(i, alterarInicio ??= ComRotulaNoInicio);
            }

            internal NordaVex.Core.Building.TrussBar ComRotulaNoInicio(NordaVex.Core.Building.TrussBar x)
            {
                return x with
                {
                    RotulaNoInicio = inicio.IsChecked.GetValueOrDefault()
                };
            }

            internal void AoMarcarFim(object a, System.Windows.RoutedEventArgs c)
            {
                editor.AlterarBarra(i, alterarFim ??= ComRotulaNoFim);
            }

            internal NordaVex.Core.Building.TrussBar ComRotulaNoFim(NordaVex.Core.Building.TrussBar x)
            {
                return x with
                {
                    RotulaNoFim = fim.IsChecked.GetValueOrDefault()
                };
            }

            /// <summary>
            /// Splits the bar into the editor's current `Partes` count, which `DefinirPartes` keeps
            /// at 2 or more.
            /// </summary>
            internal void Dividir()
            {
                editor.Dividir(i, editor.Partes);
            }

            /// <summary>
            /// The results step is selected in the list and shown before the bar is chosen, so that
            /// `EscolherBarra` acts on the results view.
            /// </summary>
            internal void VerNosResultados()
            {
                janela._lista.Selecionar(EtapaDoCalculo.Resultados);
                janela.MostrarEtapa(EtapaDoCalculo.Resultados);
                janela.EscolherBarra(noPortico);
            }

            internal void DefinirEnvoltoria(bool v)
            {
                editor.AlterarBarra(i, x => x with
                {
                    Envoltoria = v
                });
            }
        }

        private sealed class BuscaDeBarra
        {
            public int idDaBarra;

            /// <summary>
            /// A predicate that finds the 3D bar whose Id equals `idDaBarra`.
            /// </summary>
            internal bool TemOId(NordaVex.Structural.Model.Barra3D x)
            {
                return x.Id == idDaBarra;
            }
        }

        /// <summary>
        /// Holds the inputs for the spatial calculation so that it can run in the background. The
        /// token from `cancelar` is passed down so the run can be cancelled.
        /// </summary>
        private sealed class CalculoEspacialEmSegundoPlano
        {
            public NordaVex.Structural.Building.GalpaoCalculado c;
            public NordaVex.Structural.Building.OpcoesDoGalpaoEspacial o;
            public System.Threading.CancellationTokenSource cancelar;

            internal NordaVex.Structural.Building.GalpaoEspacialCalculado Calcular()
            {
                return NordaVex.Structural.Building.CalculoEspacial.Calcular(c, o, cancelar.Token);
            }
        }

        /// <summary>
        /// Handles the foundation inputs: pile type, diameter, depth, allowable load and the SPT
        /// soil-test table. The setters only replace a project field and do not call
        /// `ProjetoMudou`.
        /// </summary>
        private sealed class EdicaoDaFundacao
        {
            public JanelaEstrutural janela;
            public System.Collections.ObjectModel.ObservableCollection<JanelaEstrutural.LinhaDeSondagem> linhas;
            public System.Action acaoGuardada;
            public System.Action remostrarEtapa;

            internal void DefinirTipoDeEstaca(NordaVex.Structural.Design.Concrete.TipoDeEstaca t)
            {
                janela._projeto = janela._projeto with
                {
                    TipoDeEstaca = t
                };
            }

            internal void DefinirDiametro(double v)
            {
                janela._projeto = janela._projeto with
                {
                    DiametroDaEstacaM = v
                };
            }

            /// <summary>
            /// Builds the soil-test readings from the table rows. Rows with a depth of zero or
            /// less, or with a negative N, are skipped, and the rest are sorted by depth. For
            /// example, rows at depths 3, 0 and 1 give readings at 1 and 3.
            /// </summary>
            internal void AplicarSondagem()
            {
                System.Collections.Generic.List<NordaVex.Structural.Design.Concrete.LeituraSpt> leituras = linhas
                    .Where(l => l.Profundidade > 0d && !(l.N < 0))
                    .Select(l => new NordaVex.Structural.Design.Concrete.LeituraSpt(l.Profundidade, l.N, Livre.JanelaEstruturaLivre.SoloPeloNomeLivre(l.Solo)))
                    .OrderBy(l => l.ProfundidadeM)
                    .ToList();
                // An empty result is stored as null, not as an empty list.
                janela._projeto = janela._projeto with
                {
                    Sondagem = leituras.Count > 0 ? leituras : null
                };
                janela.ProjetoMudou();
            }

            /// <summary>
            /// In WPF, `CellEditEnding` fires before the edited value reaches the row. The apply
            /// step is therefore deferred, so it reads the new value.
            /// </summary>
            internal void AoTerminarEdicao(object a, System.Windows.Controls.DataGridCellEditEndingEventArgs b)
            {
                janela.Adiar(AplicarSondagem);
            }

            internal void AoMudarLinhas(object a, System.Collections.Specialized.NotifyCollectionChangedEventArgs b)
            {
                janela.Adiar(AplicarSondagem);
            }

            /// <summary>
            /// The new row is one metre deeper than the last row and copies its N and soil. For
            /// example, after depth 3 with N 12 it adds depth 4 with N 12. When the table is empty
            /// it adds depth 1, N 5 and silty clay.
            /// </summary>
            internal void AoAdicionarLinha(object a, System.Windows.RoutedEventArgs b)
            {
                JanelaEstrutural.LinhaDeSondagem ultima = linhas.LastOrDefault();
                linhas.Add(new JanelaEstrutural.LinhaDeSondagem
                {
                    Profundidade = (ultima?.Profundidade ?? 0d) + 1d,
                    N = ultima?.N ?? 5,
                    Solo = ultima?.Solo ?? NordaVex.Structural.Design.Concrete.EstacaPeloSpt.Nome(NordaVex.Structural.Design.Concrete.TipoDeSolo.ArgilaSiltosa)
                });
            }

            /// <summary>
            /// Clears the rows. That clearing fires `AoMudarLinhas`, which applies the now-empty
            /// test. After that, a redraw of the foundation step is deferred.
            /// </summary>
            internal void AoLimpar(object a, System.Windows.RoutedEventArgs b)
            {
                linhas.Clear();
                janela.Adiar(RemostrarFundacao);
            }

            internal void RemostrarFundacao()
            {
                janela.MostrarEtapa(EtapaDoCalculo.PilarEFundacao);
            }

            internal void RemostrarFundacaoDepoisDoExemplo()
            {
                janela.MostrarEtapa(EtapaDoCalculo.PilarEFundacao);
            }

            internal void DefinirProfundidade(double v)
            {
                janela._projeto = janela._projeto with
                {
                    ProfundidadeDaEstacaM = v
                };
            }

            internal void DefinirCargaAdmissivel(double v)
            {
                janela._projeto = janela._projeto with
                {
                    CargaAdmissivelDaEstacaKn = v
                };
            }
        }

        private sealed class ExemploDeSondagem
        {
            public System.Collections.Generic.IReadOnlyList<NordaVex.Structural.Design.Concrete.LeituraSpt> dados;
            public JanelaEstrutural.EdicaoDaFundacao fundacao;

            /// <summary>
            /// Replaces the soil test with a copy of the example data, notifies the project, and
            /// defers a redraw of the foundation step. The redraw delegate is created once and kept
            /// in `remostrarEtapa`.
            /// </summary>
            internal void AoUsarExemplo(object a, System.Windows.RoutedEventArgs b)
            {
                JanelaEstrutural janela = fundacao.janela;
                janela._projeto = janela._projeto with
                {
                    Sondagem = dados.ToList()
                };
                janela.ProjetoMudou();
                janela.Adiar(fundacao.remostrarEtapa ??= fundacao.RemostrarFundacaoDepoisDoExemplo);
            }
        }

        private sealed class CalculoEmSegundoPlano
        {
            public NordaVex.Structural.Building.ProjetoDeGalpao entrada;

            internal NordaVex.Structural.Building.GalpaoCalculado Calcular()
            {
                return NordaVex.Structural.Building.CalculoDoGalpao.Calcular(entrada);
            }
        }

        /// <summary>
        /// Writes the export package into `pasta`. Each part is run through `Tentar`, so a failure
        /// in one part is recorded and the remaining parts are still written.
        /// </summary>
        private sealed class ExportacaoDoPacote
        {
            public System.Collections.Generic.List<string> feitos;
            public System.Collections.Generic.List<string> falhas;
            public JanelaEstrutural janela;
            public NordaVex.Structural.Building.GalpaoCalculado c;
            public NordaVex.Structural.Building.GalpaoEspacialCalculado espacial;
            public string pasta;

            /// <summary>
            /// `oQue` is added to `feitos` only after `acao` finishes. If it throws, `oQue` is
            /// added to `falhas` together with the exception message.
            /// </summary>
            internal void Tentar(string oQue, System.Action acao)
            {
                try
                {
                    acao();
                    feitos.Add(oQue);
                }
                catch (System.Exception ex)
                {
                    falhas.Add(oQue + ": " + ex.Message);
                }
            }

            internal void GravarMemorial()
            {
                MemorialPdf.Gravar(janela.ComRevisao(NordaVex.Structural.Reporting.MemorialDoGalpao.Montar(c, janela._obra, janela._cliente, janela._responsavel, espacial)), System.IO.Path.Combine(pasta, "Memorial de cálculo.pdf"), c, espacial, null, null);
            }

            internal void GravarProposta()
            {
                // With no budget, an exception is thrown so that `Tentar` records the proposal as
                // failed, rather than writing PDF and CSV files with no budget.
                NordaVex.Structural.Custos.OrcamentoDoGalpao orcamento = janela.OrcamentoAtual() ?? throw new System.InvalidOperationException("sem orçamento");
                MemorialPdf.Gravar(janela.ComRevisao(NordaVex.Structural.Custos.PropostaDoGalpao.Montar(c, orcamento, janela._custos, janela._obra, janela._cliente, janela._responsavel)), System.IO.Path.Combine(pasta, "Resumo para a proposta.pdf"), c, null, null, null);
                // `UTF8Encoding(true)` writes a byte-order mark at the start of the CSV file.
                System.IO.File.WriteAllText(System.IO.Path.Combine(pasta, "Orçamento.csv"), orcamento.ParaCsv(), new System.Text.UTF8Encoding(true));
            }

            internal void GravarImagem3D()
            {
                // Throws when the spatial model is missing. The view is framed on the model before
                // the image is saved with the given size of 2400 by 1500.
                NordaVex.Structural.Building.GalpaoEspacial.ModeloEspacial modelo = janela.ModeloEspacialNaTela() ?? throw new System.InvalidOperationException("o modelo espacial não montou");
                janela._renderer3D.EnquadrarSeNovo(modelo);
                janela.GravarImagem3D(modelo, System.IO.Path.Combine(pasta, "Imagem 3D.png"), 2400, 1500);
            }

            internal void GravarDwg()
            {
                janela.GravarPranchasEmDwg(System.IO.Path.Combine(pasta, "Pranchas de fabricação.dwg"));
            }

            internal void GravarPranchasPdf()
            {
                PranchasEmArquivo.GravarPdf(janela.PranchasParaONordaVex() ?? throw new System.InvalidOperationException("as pranchas não podem sair"), System.IO.Path.Combine(pasta, "Pranchas de fabricação.pdf"));
            }

            /// <summary>
            /// A false result from `GravarArquivosDaFabrica` becomes an exception, so `Tentar`
            /// records it as a failure.
            /// </summary>
            internal void GravarFabrica()
            {
                if (!janela.GravarArquivosDaFabrica(System.IO.Path.Combine(pasta, "Fábrica")))
                {
                    throw new System.InvalidOperationException("não gravaram");
                }
            }

            internal void GravarCargasNaFundacao()
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(pasta, "Cargas na fundação.csv"), NordaVex.Structural.Building.CargasNaFundacao.ParaCsv(c.QuadroDaFundacao), new System.Text.UTF8Encoding(true));
            }
        }

        private sealed class GrupoDeTipos
        {
            public JanelaEstrutural janela;
            public string grupo;
        }

        /// <summary>
        /// Handles one profile-type check box for the group named in `doGrupo`.
        /// </summary>
        private sealed class CaixaDeTipo
        {
            public NordaVex.Structural.Sections.TiposDePerfil t;
            public System.Windows.Controls.CheckBox caixa;
            public JanelaEstrutural.GrupoDeTipos doGrupo;

            internal void AoMarcarTipo(object a, System.Windows.RoutedEventArgs b)
            {
                JanelaEstrutural janela = doGrupo.janela;
                NordaVex.Structural.Sections.TiposDePerfil atuais = janela._projeto.TiposDo(doGrupo.grupo);
                // Adds the type's flag to the group's mask when the box is checked and removes it
                // when unchecked. For example, with A|B, unchecking B gives A.
                NordaVex.Structural.Sections.TiposDePerfil mascara = caixa.IsChecked.GetValueOrDefault() ? atuais | t : atuais & ~t;
                // Every group must keep at least one type. If the mask would become `Nenhum`, the
                // box is checked again, a message is shown and the project is not changed.
                if (mascara == NordaVex.Structural.Sections.TiposDePerfil.Nenhum)
                {
                    caixa.IsChecked = true;
                    janela.StatusText.Text = "Marque pelo menos um tipo de perfil para o grupo.";
                    return;
                }

                System.Collections.Generic.Dictionary<string, NordaVex.Structural.Sections.TiposDePerfil> porGrupo = new System.Collections.Generic.Dictionary<string, NordaVex.Structural.Sections.TiposDePerfil>(janela._projeto.TiposPorGrupo, System.StringComparer.OrdinalIgnoreCase);
                // A mask equal to the group's default is removed from the dictionary, so only
                // groups that differ from their default keep an entry.
                if (mascara == NordaVex.Structural.Building.ProjetoDeGalpao.TiposPadraoDo(doGrupo.grupo))
                {
                    porGrupo.Remove(doGrupo.grupo);
                }
                else
                {
                    porGrupo[doGrupo.grupo] = mascara;
                }

                janela._projeto = janela._projeto with
                {
                    TiposPorGrupo = porGrupo
                };
                janela.ProjetoMudou();
            }
        }

        /// <summary>
        /// Handles the pair of type and profile combo boxes. `aplicar` stores the chosen profile,
        /// and null means automatic. `montando` blocks profile events while the list is being
        /// refilled.
        /// </summary>
        private sealed class EscolhaDoPerfil
        {
            public NordaVex.Structural.Sections.TiposDePerfil tipoAtual;
            public System.Windows.Controls.ComboBox caixaDoPerfil;
            public string textoDoAutomatico;
            public System.Windows.Controls.ComboBox caixaDoTipo;
            public bool montando;
            public System.Action<NordaVex.Structural.Sections.SteelProfile> aplicar;
            public JanelaEstrutural janela;

            internal bool TemOTipoAtual(System.Windows.Controls.ComboBoxItem i)
            {
                return (NordaVex.Structural.Sections.TiposDePerfil)i.Tag == tipoAtual;
            }

            /// <summary>
            /// With type `Nenhum`, the list holds a single disabled automatic item. For other types
            /// it lists the type's profiles with a separator wherever the series changes. For
            /// example, W150, W150, W200 gives a separator before W200. The profile whose name
            /// matches `escolhido` is then selected, if any does.
            /// </summary>
            internal void PreencherPerfis(NordaVex.Structural.Sections.TiposDePerfil tipo, NordaVex.Structural.Sections.SteelProfile escolhido)
            {
                caixaDoPerfil.Items.Clear();
                if (tipo == NordaVex.Structural.Sections.TiposDePerfil.Nenhum)
                {
                    caixaDoPerfil.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = textoDoAutomatico });
                    caixaDoPerfil.SelectedIndex = 0;
                    caixaDoPerfil.IsEnabled = false;
                    return;
                }

                caixaDoPerfil.IsEnabled = true;
                string serieAnterior = null;
                foreach (NordaVex.Structural.Sections.SteelProfile perfil in JanelaEstrutural.PerfisDoTipo(tipo))
                {
                    string serie = JanelaEstrutural.SerieDe(perfil.Nome);
                    if (serieAnterior != null && serie != serieAnterior)
                    {
                        caixaDoPerfil.Items.Add(new System.Windows.Controls.Separator());
                    }

                    serieAnterior = serie;
                    caixaDoPerfil.Items.Add(new System.Windows.Controls.ComboBoxItem
                    {
                        Content = $"{perfil.Nome}   —   {perfil.MassaPorMetro:0.00} kg/m",
                        Tag = perfil.Nome
                    });
                }

                System.Windows.Controls.ComboBoxItem atual = caixaDoPerfil.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == escolhido?.Nome);
                if (atual != null)
                {
                    caixaDoPerfil.SelectedItem = atual;
                }
            }

            internal void AoEscolherTipo(object a, System.Windows.Controls.SelectionChangedEventArgs b)
            {
                if (!(caixaDoTipo.SelectedItem is System.Windows.Controls.ComboBoxItem item) || !(item.Tag is NordaVex.Structural.Sections.TiposDePerfil tipo))
                {
                    return;
                }

                // Clearing and refilling the items raises `SelectionChanged`. `montando` makes
                // `AoEscolherPerfil` ignore those events while the list is rebuilt.
                montando = true;
                PreencherPerfis(tipo, null);
                montando = false;
                if (tipo == NordaVex.Structural.Sections.TiposDePerfil.Nenhum)
                {
                    aplicar(null);
                    janela.ProjetoMudou();
                    return;
                }

                // The drop-down is opened only when not running under a test.
                if (!janela.RodandoEmTeste)
                {
                    caixaDoPerfil.IsDropDownOpen = true;
                }
            }

            internal void AoEscolherPerfil(object a, System.Windows.Controls.SelectionChangedEventArgs b)
            {
                if (montando || !(caixaDoPerfil.SelectedItem is System.Windows.Controls.ComboBoxItem item) || !(item.Tag is string nome))
                {
                    return;
                }

                // The profile is looked up by the name in the item's Tag. If the name is not
                // found, nothing changes.
                NordaVex.Structural.Sections.SteelProfile perfil = NordaVex.Structural.Sections.ProfileCatalog.Buscar(nome);
                if (perfil == null)
                {
                    return;
                }

                // Cold-formed profiles get the project's profile steel through `ComAco`, and other
                // profiles are applied as they are.
                aplicar(perfil.FormadoAFrio ? perfil.ComAco(janela._projeto.AcoDosPerfis) : perfil);
                janela.ProjetoMudou();
            }
        }

        private sealed partial class ListaDePerfis
        {
            public System.Collections.Generic.HashSet<string> marcados;
            public System.Collections.Generic.IReadOnlyList<string> padrao;
            public JanelaEstrutural janela;
            public string grupo;
            public System.Collections.Generic.Dictionary<string, System.Windows.Controls.CheckBox> caixas;
            public System.Collections.Generic.List<System.Action> titulos;
            public System.Windows.Controls.Expander externo;
            public System.Collections.Generic.IReadOnlyList<NordaVex.Structural.Sections.TiposDePerfil> oferecidos;
            public System.Func<NordaVex.Structural.Sections.SteelProfile, bool> perfisDoAutomatico;

            /// <summary>
            /// The suffix is chosen in this order: none checked, the checked set equals `padrao`,
            /// the group has its own list in `PerfisPermitidos`, and otherwise the usual types. For
            /// example, 5 checked that match the default give "(a lista padrão)".
            /// </summary>
            internal string Titulo()
            {
                return string.Concat($"Perfis que o automático pode usar — {marcados.Count} ", marcados.Count == 0 ? "(nenhum marcado — marque ao menos um)" : padrao != null && marcados.SetEquals(padrao) ? "(a lista padrão)" : janela._projeto.PerfisPermitidos.ContainsKey(grupo) ? "(lista escolhida)" : "(todos os dos tipos usuais do lugar)");
            }

            /// <summary>
            /// Records which group lists are expanded, so they can be opened again after the editor
            /// is rebuilt.
            /// </summary>
            internal void AoAbrir(object a, System.Windows.RoutedEventArgs b)
            {
                janela._listasAbertas.Add(grupo);
            }

            internal void AoFechar(object a, System.Windows.RoutedEventArgs b)
            {
                janela._listasAbertas.Remove(grupo);
            }

            /// <summary>
            /// Check boxes are synced from `marcados` first, then the sub-headers are refreshed,
            /// and the outer header is set last from the same count.
            /// </summary>
            internal void Atualizar()
            {
                foreach (System.Collections.Generic.KeyValuePair<string, System.Windows.Controls.CheckBox> par in caixas)
                {
                    par.Value.IsChecked = marcados.Contains(par.Key);
                }

                foreach (System.Action titulo in titulos)
                {
                    titulo();
                }

                externo.Header = Titulo();
            }
        }
    }
}
