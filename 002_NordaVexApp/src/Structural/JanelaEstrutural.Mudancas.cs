/*
 * Holds the window's input handlers, which turn edits into new copies of the immutable project
 * record `_projeto` made with `with` expressions, so earlier values are never modified in place.
 * Optional parts of the building (parapet, lean-to, mezzanine, crane) are nullable sub-records.
 * The `Ligar*` toggles either create a default part or set it to null, and the `Mudar*` helpers
 * start from a fresh default when the part is absent. Some handlers then call `ProjetoMudou`, and
 * some hand `Adiar` a call to `MostrarEtapa` for the step they affect. The file also has Skia
 * drawing helpers that map model coordinates onto a canvas, and a routine that prints a
 * verification result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SkiaSharp;
using NordaVex.Core.Geometry;
using NordaVex.Structural.Building;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;

namespace NordaVex.App.Structural
{
    public partial class JanelaEstrutural : Window
    {
        /// <summary>
        /// Drawing frame shared by the helpers below: the target canvas and rectangle, the model
        /// bounding box (x0..x1, y0..y1) and the pixels-per-model-unit scale. It is passed by `ref`
        /// so the struct is not copied on every point conversion.
        /// </summary>
        private struct MolduraDoDesenho {
            public SKCanvas canvas;
            public SKRect area;
            public double x0;
            public double x1;
            public double y0;
            public double y1;
            public double escala;
        }

        /// <summary>
        /// Replaces the gutter data and re-shows the geometry step, but does not call
        /// `ProjetoMudou`.
        /// </summary>
        private void TrocarCalha(DadosDaCalha nova) {
            _projeto = _projeto with {Calha = nova};
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Geometria));
        }
        private void MudarLargura(double v) {
            _projeto = _projeto with {LarguraM = v};
        }
        private void MudarVaos(string texto) {
            // Splits on semicolons and spaces and drops empty pieces, so "12; 12" gives two
            // tokens. A token that `LerNumero` rejects becomes NaN, so the single check below can
            // reject the whole input.
            List<double> vaos = texto.Split(new[] {';', ' '}, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => LerNumero(t, out double numero) ? numero : double.NaN)
                .ToList();
            // One unreadable token aborts the edit: only the status message changes and `_projeto`
            // keeps its previous spans and width.
            if (vaos.Any(double.IsNaN)) {
                StatusText.Text = "Os vãos não foram entendidos: escreva os números separados por ponto e vírgula (12; 12).";
                return;
            }
            // Zero or one value clears the span list. A single value becomes the width, and empty
            // input keeps the old width. Two or more values are stored and their sum becomes the
            // total width, so "12; 12" gives LarguraM 24.
            _projeto = vaos.Count <= 1
                ? _projeto with {Vaos = Array.Empty<double>(), LarguraM = vaos.Count == 1 ? vaos[0] : _projeto.LarguraM}
                : _projeto with {Vaos = vaos, LarguraM = vaos.Sum()};
            ProjetoMudou();
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Geometria));
        }
        private void MostrarGeometria() {
            MostrarEtapa(EtapaDoCalculo.Geometria);
        }
        private void MudarComprimento(double v) {
            _projeto = _projeto with {ComprimentoM = v};
        }
        private void MudarPeDireito(double v) {
            _projeto = _projeto with {PeDireitoM = v};
        }
        private void MudarVaoEntrePorticos(double v) {
            _projeto = _projeto with {VaoEntrePorticosM = v};
        }
        private void MudarAguas(int v) {
            _projeto = _projeto with {Aguas = v};
        }
        private void MudarInclinacao(double v) {
            _projeto = _projeto with {InclinacaoPercentual = v};
        }
        private void MudarEspacamentoDeTercas(double v) {
            _projeto = _projeto with {EspacamentoDeTercasM = v};
        }
        private void LigarPlatibanda(bool v) {
            // Turning the parapet on also sets the truss eave `BeiralM` to 0. Turning it off
            // leaves the truss untouched, so the eave stays at 0 until edited elsewhere.
            _projeto = _projeto with {
                Platibanda = v ? new DadosDaPlatibanda() : null,
                Tesoura = v ? _projeto.Tesoura with {BeiralM = 0.0} : _projeto.Tesoura
            };
            ProjetoMudou();
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Geometria));
        }
        private void ReabrirGeometria() {
            MostrarEtapa(EtapaDoCalculo.Geometria);
        }
        private void MudarPlatibanda(Func<DadosDaPlatibanda, DadosDaPlatibanda> f) {
            // Applies the change to the current parapet, or to a default one when it is null, so
            // editing a field stores a parapet even if the toggle was off.
            _projeto = _projeto with {Platibanda = f(_projeto.Platibanda ?? new DadosDaPlatibanda())};
        }
        private void MudarAlturaDaPlatibanda(double n) {
            MudarPlatibanda(x => x with {AlturaM = n});
        }
        private void MudarPesoDaPlatibanda(double n) {
            MudarPlatibanda(x => x with {PesoKnM2 = n});
        }
        private void MudarCoeficienteDaPlatibanda(double n) {
            MudarPlatibanda(x => x with {CoeficienteDeForca = n});
        }
        private void LigarPuxado(bool v) {
            _projeto = _projeto with {Puxado = v ? new DadosDoPuxado() : null};
            ProjetoMudou();
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Geometria));
        }
        private void MudarPuxado(Func<DadosDoPuxado, DadosDoPuxado> f) {
            // Same pattern as the parapet: an absent lean-to is replaced by a default
            // `DadosDoPuxado` before `f` runs.
            _projeto = _projeto with {Puxado = f(_projeto.Puxado ?? new DadosDoPuxado())};
        }
        private void MudarLadoDoPuxado(int l) {
            // Changing the side calls `ProjetoMudou`, while the numeric lean-to edits below only
            // replace the record.
            MudarPuxado(x => x with {Lado = l});
            ProjetoMudou();
        }
        private void MudarLarguraDoPuxado(double n) {
            MudarPuxado(x => x with {LarguraM = n});
        }
        private void MudarCotaDoPuxado(double n) {
            MudarPuxado(x => x with {CotaNoPilarM = n});
        }
        private void MudarInclinacaoDoPuxado(double n) {
            MudarPuxado(x => x with {InclinacaoPercentual = n});
        }
        private void MudarSuccaoDoPuxado(double n) {
            MudarPuxado(x => x with {CpSuccao = n});
        }
        private void MudarPressaoDoPuxado(double n) {
            MudarPuxado(x => x with {CpPressao = n});
        }
        private void MudarTipoDePilar(TipoDePilar t) {
            _projeto = _projeto with {TipoDePilar = t};
            // Switching the column type re-shows the column-and-foundation step.
            Adiar(() => MostrarEtapa(EtapaDoCalculo.PilarEFundacao));
        }
        private void MudarSecaoDoPilar((double, double) s) {
            // The tuple is read positionally: Item1 goes to PilarBM and Item2 to PilarHM.
            _projeto = _projeto with {PilarBM = s.Item1, PilarHM = s.Item2};
        }
        private void MudarConcretoDoPilar(ConcreteGrade c) {
            _projeto = _projeto with {ConcretoDoPilar = c};
        }
        private void MudarConcretoNoIcamento(ConcreteGrade c) {
            _projeto = _projeto with {ConcretoNaIdadeDeIcamento = c};
        }
        private void MudarAcoDaArmadura(RebarGrade a) {
            _projeto = _projeto with {AcoDaArmadura = a};
        }
        private void MudarInterfaceDoCalice(InterfaceDoCalice t) {
            _projeto = _projeto with {InterfaceDoCalice = t};
        }
        private void MudarContraventamento(bool v) {
            _projeto = _projeto with {ContraventamentoNasParedes = v};
        }
        private void MudarUmidade(double n) {
            _projeto = _projeto with {UmidadeRelativaPercentual = n};
        }
        private void MudarIdadeNoCarregamento(double n) {
            _projeto = _projeto with {IdadeNoCarregamentoDias = n};
        }
        private void MudarCoeficienteDeFluencia(double n) {
            // Zero or negative input stores null rather than the number, so only positive values
            // are kept as a creep coefficient.
            _projeto = _projeto with {CoeficienteDeFluencia = n > 0.0 ? (double?)n : null};
        }
        private void MudarTravamentoDoPilar(double v) {
            _projeto = _projeto with {TravamentoDoPilarM = v};
        }
        private void MudarBaseEngastada(bool v) {
            _projeto = _projeto with {BaseEngastada = v};
        }
        private void MudarDivisorDoDeslocamento(double v) {
            _projeto = _projeto with {DivisorDoDeslocamentoHorizontal = v};
        }
        private void MudarComEstacas(bool v) {
            _projeto = _projeto with {ComEstacas = v};
            // Toggling piles re-shows the column-and-foundation step.
            Adiar(() => MostrarEtapa(EtapaDoCalculo.PilarEFundacao));
        }
        private static SKPoint ParaATela(Point2 q, ref MolduraDoDesenho m) {
            // Puts the centre of the model box at the centre of `area` and scales offsets from it.
            // Y is subtracted because screen y grows downward. Example: area centre (200,150), box
            // x 0..10, escala 10, point X 10 → 200 + (10 − 5)·10 = 250.
            return new SKPoint(
                (float)(m.area.MidX + (q.X - (m.x0 + m.x1) / 2.0) * m.escala),
                (float)(m.area.MidY - (q.Y - (m.y0 + m.y1) / 2.0) * m.escala));
        }
        private static void DesenharPoligono(ref MolduraDoDesenho m, IReadOnlyList<Point2> pts, SKPaint contorno, SKPaint dentro = null) {
            // Fewer than two points cannot form a path, so nothing is drawn.
            if (pts.Count < 2) {
                return;
            }
            using (SKPathBuilder construtor = new SKPathBuilder()) {
                construtor.MoveTo(ParaATela(pts[0], ref m));
                for (int i = 1; i < pts.Count; i++) {
                    construtor.LineTo(ParaATela(pts[i], ref m));
                }
                // `Close` joins the last point back to the first, so callers pass each vertex
                // once.
                construtor.Close();
                using (SKPath caminho = construtor.Detach()) {
                    // The optional fill is drawn before the outline so the outline stays visible
                    // on top.
                    if (dentro != null) {
                        m.canvas.DrawPath(caminho, dentro);
                    }
                    m.canvas.DrawPath(caminho, contorno);
                }
            }
        }
        private void LigarMezanino(bool v) {
            _projeto = _projeto with {
                Mezanino = v
                    ? new DadosDoMezanino {CotaDoPisoM = Math.Round(Math.Min(3.0, Math.Max(2.0, _projeto.PeDireitoM - 2.5)), 2)}
                    : null
            };
            Adiar(() => MostrarEtapa(EtapaDoCalculo.Mezanino));
        }
        private void MostrarMezanino() {
            MostrarEtapa(EtapaDoCalculo.Mezanino);
        }
        private void MudarMezanino(Func<DadosDoMezanino, DadosDoMezanino> f) {
            // Missing mezzanine data is replaced by a default `DadosDoMezanino` before `f` runs.
            // Choice-type edits below also call `ProjetoMudou`, but numeric ones do not.
            _projeto = _projeto with {Mezanino = f(_projeto.Mezanino ?? new DadosDoMezanino())};
        }
        private void MudarLadoDoMezanino(LadoDoMezanino l) {
            MudarMezanino(x => x with {Lado = l});
            ProjetoMudou();
        }
        private void MudarProfundidadeDoMezanino(double n) {
            MudarMezanino(x => x with {ProfundidadeM = n});
        }
        private void MudarCotaDoMezanino(double n) {
            MudarMezanino(x => x with {CotaDoPisoM = n});
        }
        private void MudarConsoloDoMezanino(bool v) {
            MudarMezanino(x => x with {ConsoloMetalico = v});
            ProjetoMudou();
        }
        private void MudarUsoDoMezanino(UsoDoPiso u) {
            MudarMezanino(x => x with {Uso = u});
            ProjetoMudou();
        }
        private void MudarSobrecargaDoMezanino(double n) {
            MudarMezanino(x => x with {SobrecargaKnM2 = n});
        }
        private void MudarRevestimentoDoMezanino(double n) {
            MudarMezanino(x => x with {RevestimentoKnM2 = n});
        }
        private void MudarCapaDoMezanino(double n) {
            MudarMezanino(x => x with {CapaM = n});
        }
        private void MudarLajeDoMezanino(LajeDoMezanino l) {
            MudarMezanino(x => x with {Laje = l});
            ProjetoMudou();
        }
        private void MudarVigaProtendida(bool v) {
            MudarMezanino(x => x with {VigaProtendida = v});
            ProjetoMudou();
        }
        private void MudarClasseDoMezanino(ClasseDeAgressividade c) {
            MudarMezanino(x => x with {Classe = c});
            ProjetoMudou();
        }
        private void MudarConcretoDoMezanino(ConcreteGrade c) {
            MudarMezanino(x => x with {Concreto = c});
            ProjetoMudou();
        }
        private void MostrarVerificacao(string titulo, string descricao, ResultadoDaVerificacao v) {
            Subtitulo(titulo);
            // `P0` prints the utilisation as a whole percentage (0.87 → "87%"), and `Passa` alone
            // decides between "OK" and "NÃO PASSA".
            Explicacao($"{descricao} — {v.Aproveitamento:P0} {(v.Passa ? "OK" : "NÃO PASSA")}.");
            // Each individual check is listed with its own utilisation and detail text, after the
            // overall line.
            foreach (Verificacao c in v.Verificacoes) {
                Explicacao($"• {c.Nome}: {c.Aproveitamento:P0} — {c.Detalhe}");
            }
            // Warnings go through `Alerta` with `false` and null, separate from the check lines
            // above.
            foreach (string aviso in v.Avisos) {
                Alerta("• " + aviso, false, null);
            }
        }
        private void LigarPonte(bool v) {
            _projeto = _projeto with {
                Ponte = v
                    ? new DadosDaPonte {CotaDoApoioM = Math.Round(Math.Max(2.0, _projeto.PeDireitoM - 1.5), 2)}
                    : null
            };
            Adiar(() => MostrarEtapa(EtapaDoCalculo.PonteRolante));
        }
        private void MostrarPonte() {
            MostrarEtapa(EtapaDoCalculo.PonteRolante);
        }
        private void MudarPonte(Func<DadosDaPonte, DadosDaPonte> f) {
            // An absent crane is replaced by a default `DadosDaPonte` before the change is
            // applied.
            _projeto = _projeto with {Ponte = f(_projeto.Ponte ?? new DadosDaPonte())};
        }
        private void MudarCapacidadeDaPonte(double n) {
            MudarPonte(x => x with {CapacidadeKn = n});
        }
        private void MudarPesoDaPonte(double n) {
            MudarPonte(x => x with {PesoDaPonteKn = n});
        }
        private void MudarPesoDoTrole(double n) {
            MudarPonte(x => x with {PesoDoTroleKn = n});
        }
        private void MudarAproximacaoDoGancho(double n) {
            MudarPonte(x => x with {AproximacaoDoGanchoM = n});
        }
        private void MudarRodasPorCabeceira(double n) {
            // The wheel count arrives as a double and is rounded to an int. `Math.Round` sends
            // midpoints to the even integer, so 2.5 becomes 2 and 3.5 becomes 4.
            MudarPonte(x => x with {RodasPorCabeceira = (int)Math.Round(n)});
        }
        private void MudarDistanciaEntreRodas(double n) {
            MudarPonte(x => x with {DistanciaEntreRodasM = n});
        }
        private void MudarComandoDaPonte(ComandoDaPonte c) {
            MudarPonte(x => x with {Comando = c});
            // Choice-type crane edits (control, single girder, girder material, steel bracket)
            // call `ProjetoMudou`, while the numeric ones do not.
            ProjetoMudou();
        }
        private void MudarMonoviga(bool v) {
            MudarPonte(x => x with {Monoviga = v});
            ProjetoMudou();
        }
        private void MudarMaterialDaViga(MaterialDaVigaDeRolamento m) {
            MudarPonte(x => x with {MaterialDaViga = m});
            ProjetoMudou();
        }
        private void MudarConsoloDaPonte(bool v) {
            MudarPonte(x => x with {ConsoloMetalico = v});
            ProjetoMudou();
        }
        private void MudarCotaDoApoio(double n) {
            // Sets the support level directly, overriding the default computed in `LigarPonte`.
            MudarPonte(x => x with {CotaDoApoioM = n});
        }
    }
}
