using System;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Model;

namespace NordaVex.App.Structural.Livre;

/// <summary>
/// O comportamento do editor,
/// que é igual nos dois lugares: no painel do plano e na vista 3D.
/// </summary>
public sealed partial class EditorLivreNaTela
{
    /// <summary>Um toque no botão esquerdo.</summary>
    /// <param name="somar">Adiciona à escolha, como Shift.</param>
    /// <param name="tirar">Tira da escolha, como Ctrl.</param>
    public void Pressionar(double x, double y, bool somar = false, bool tirar = false)
    {
        // O recado da escolha vazada de toque falhado:
        // cada tentativa limpa a que veio antes.
        Recado = "";

        // The press point is kept until Soltar or Cancelar clears it; Mover measures drag distance
        // from it, and Soltar with no press only redraws.
        _pressionado = (x, y);

        // Quando a escolha é a vigente de um comando, ela soma.
        _somar = somar || (EscolhendoParaTransformar && !tirar);
        _tirar = tirar;
        _arrastando = false;
        _noArrastado = -1;

        switch (Ferramenta)
        {
            case FerramentaLivre.Escolher:
                int sob = NoSob(x, y);
                // O nó não arrasta até estar escolhido,
                // a menos que ArrastaNoSemEscolher esteja ligada.
                if (sob >= 0 && Vista.EhPlana && (Selecao.Nos.Contains(sob) || ArrastaNoSemEscolher) && !somar && !tirar)
                {
                    // Quando o nó não pode ser movido, o motivo sai como Recado.
                    string? recusa = RecusaDeArrasto?.Invoke(sob);
                    // A refused drag still selects the node, so the reason shown in Recado matches
                    // what is highlighted.
                    if (recusa is not null)
                    {
                        Recado = recusa;
                        Selecionar(Selecao.DeNos([sob]));

                        break;
                    }

                    // Only a press in the plane view can arm a node drag; in the 3D view the
                    // Escolher tool only selects.
                    _noArrastado = sob;
                    if (!Selecao.Nos.Contains(sob))
                    {
                        Selecionar(Selecao.DeNos([sob]));
                    }
                }

                break;

            case FerramentaLivre.Inserir when ParaInserir is null:
                Recado = "Escolha antes o que inserir, na etapa Modelos prontos.";
                break;

            // Mover and Copiar take points only once the selection is ready; otherwise the press
            // falls through and does nothing here.
            case FerramentaLivre.Mover when _selecaoPronta:
            case FerramentaLivre.Copiar when _selecaoPronta:
            case FerramentaLivre.Inserir:
            case FerramentaLivre.Barra:
            case FerramentaLivre.No:
            case FerramentaLivre.Medir:
                if (PontoSob(x, y).ponto is not { } ponto)
                {
                    Recado = "Aqui não há ponto: clique num nó, numa barra, num eixo pontilhado ou no plano.";
                    break;
                }

                // Each new point discards any distance typed for the previous one.
                _digitado = "";

                // Num eixo parado, a distância se confirma no campo.
                if (!Vista.EhPlana && _guia is { } guiaParada)
                {
                    Vetor3 distancia = guiaParada.Ponto - ponto;
                    // The click counts as a confirmation only when the snapped point lies on the
                    // stopped guide's own point, within 1e-9.
                    if (distancia.Comprimento < 1e-9)
                    {
                        _pendente = guiaParada;
                        Recado = "Confirme a distância no eixo " + guiaParada.Nome + " (Enter), ou digite outra. Esc desiste.";
                        PediuDistancia?.Invoke();
                        break;
                    }
                }

                UsarPonto(ponto);
                break;

            case FerramentaLivre.Apoio:
                int noClicado = NoSob(x, y);
                if (noClicado < 0) { Recado = "Clique num nó."; break; }
                var apoio = ApoioAtual;
                Aplicar(EditorLivre.AlterarNos(Modelo, [noClicado], n => n with { Apoio = apoio }));
                break;

            case FerramentaLivre.Dividir:
                int barraClicada = BarraSob(x, y).barra;
                if (barraClicada < 0) { Recado = "Clique numa barra."; break; }
                Aplicar(EditorLivre.Dividir(Modelo, barraClicada, Partes));
                break;

            case FerramentaLivre.GerarNos:
                // O segundo nó acaba o trecho de uma vez,
                // e o primeiro não fica marcando nada até outro comando.
                int clicado = NoSob(x, y);
                if (clicado < 0) { Recado = "Clique num nó."; break; }
                // A stored first node that no longer indexes the model, for example after a
                // delete, is treated as none and the click starts a new segment.
                if (_primeiroNo < 0 || _primeiroNo >= Modelo.Nos.Count)
                {
                    _primeiroNo = clicado;
                    Selecionar(Selecao.DeNos([clicado]));
                    Recado = $"Agora o segundo nó: o trecho sai em {Partes} barras iguais. Esc desiste.";
                    break;
                }

                // The first node is cleared before applying, so a failed generation also leaves
                // the next click as a new first node.
                int primeiroNo = _primeiroNo;
                _primeiroNo = -1;
                if (Aplicar(EditorLivre.GerarEntreNos(Modelo, primeiroNo, clicado, Partes, Molde)))
                {
                    Recado = $"{Partes} barras entre os dois nós. Clique o primeiro nó do próximo trecho, ou Esc.";
                }

                break;

            case FerramentaLivre.Estender:
            case FerramentaLivre.LigarNos:
            case FerramentaLivre.Trelica:
                PressionarFerramentaNova(x, y);
                break;

            case FerramentaLivre.Apagar:
                int sobNo = NoSob(x, y);
                // A node under the cursor takes priority over a bar, so a click on a bar end
                // deletes the node.
                if (sobNo >= 0)
                {
                    Aplicar(EditorLivre.Apagar(Modelo, Selecao.DeNos([sobNo])));
                }
                else
                {
                    int sobBarra = BarraSob(x, y).barra;
                    if (sobBarra >= 0)
                    {
                        Aplicar(EditorLivre.Apagar(Modelo, Selecao.DeBarras([sobBarra])));
                    }
                }

                break;
        }

        Redesenhar?.Invoke();
    }

    /// <summary>O movimento do mouse a cada pixel: engata e, se preciso, arrasta.</summary>
    public void Mover(double x, double y)
    {
        _cursor = (x, y);

        // Com o S parado, o que manda é ele:
        // dele só sai o ponto, e quem escolhe é um toque.
        // Sem isto, o eixo da janela apagava a guia
        // e o toque seguinte caía valendo onde o cursor parou.
        if (_pendente is not null)
        {
            Redesenhar?.Invoke();

            return;
        }

        // O nó debaixo do cursor vira a referência do engate.
        _noSob = NoSob(x, y);

        if (_noSob >= 0)
        {
            Visitar(Modelo.Nos[_noSob].Posicao);
        }
        else if (PedePonto && SobreAOrigem(x, y))
        {
            // Sobre a origem, a referência volta ao zero.
            Visitar(Vetor3.Zero);
        }

        (_pontoDoCursor, _engate, _guia) = Engatar(x, y, _guia);

        // O alinhamento só vale enquanto o engate for de alinhado.
        _alinhamento = _engate?.Contains("alinhado") == true ? Alinhamento(x, y) : null;
        _barraSob = _noSob >= 0 ? -1 : BarraSob(x, y).barra;

        // The drag starts only after more than 5 pixels of Manhattan distance, so a small jitter
        // still counts as a click; for example, a move of 3 and 3 pixels gives 6 and starts it.
        if (_pressionado is (var ox, var oy) && !_arrastando
            && Math.Abs(x - ox) + Math.Abs(y - oy) > LimiarDeArrasto
            && CliqueEscolhe)
        {
            _arrastando = true;
        }

        Redesenhar?.Invoke();
    }

    /// <summary>Mais uma casa na ida, mas a casa que o cursor já estava não faz casa.</summary>
    private void Visitar(Vetor3 p)
    {
        // A repeated visit to the same point within 1e-9 is ignored, so the previous reference is
        // not overwritten by the current one.
        if (_referencia is { } casa && (casa - p).Comprimento < 1e-9)
        {
            return;
        }

        _referenciaAnterior = _referencia;
        _referencia = p;
    }

    /// <summary>Solta o botão: fim da janela, fim do arrasto, ou troca da escolha.</summary>
    public void Soltar(double x, double y)
    {
        if (_pressionado is not (var ox, var oy))
        {
            Redesenhar?.Invoke();

            return;
        }

        _pressionado = null;

        if (CliqueEscolhe)
        {
            // A node drag replaces the window selection; releasing it moves the node and leaves
            // the choice unchanged.
            if (_arrastando && _noArrastado >= 0)
            {
                // O arrasto que pega o nó: o núcleo carrega a treliça junto.
                Vetor3 destino = PontoArrastado(x, y);
                Aplicar(EditorLivre.MoverNoPara(Modelo, _noArrastado, destino));
            }
            else if (_arrastando)
            {
                Selecao janela = EditorLivre.NaJanela(Modelo,
                    v => !Vista.NoPlanoDaVista(v) ? null : Vista.ProjetarXY(v),
                    ox, oy, x, y, x < ox);
                Combinar(SoOVisivel(janela));
            }
            else
            {
                int noSob = NoSob(x, y);
                // A click on empty space yields an empty choice, so a plain click clears the
                // selection, while the add key keeps it.
                Selecao clique = noSob >= 0
                    ? Selecao.DeNos([noSob])
                    : BarraSob(x, y).barra is var barra && barra >= 0
                        ? Selecao.DeBarras([barra])
                        : Selecao.Vazia;
                Combinar(clique);
            }

            if (EscolhendoParaTransformar)
            {
                Recado = Selecao.EhVazia
                    ? "Nada escolhido: clique nos nós e barras, ou arraste uma janela."
                    : $"{Selecao.Nos.Count} nó(s) e {Selecao.Barras.Count} barra(s) escolhidos. Escolha mais, ou Enter para seguir.";
            }
        }

        _arrastando = false;
        _noArrastado = -1;
        Redesenhar?.Invoke();
    }

    /// <summary>Soma, tira ou troca a escolha, conforme as teclas do toque.</summary>
    private void Combinar(Selecao nova)
    {
        // Remove wins over add when both are set.
        Selecao atual = _tirar ? Selecao.Menos(nova) : _somar ? Selecao.Mais(nova) : nova;
        Selecionar(atual);
    }

    /// <summary>
    /// Em que ponto do espaço o nó arrastado foi parar.
    /// </summary>
    /// <remarks>
    /// Com o engate ligado, o cursor em cima de outro nó leva o nó até ele;
    /// senão, o ponto livre da tela vai para a grade.
    /// </remarks>
    private Vetor3 PontoArrastado(double x, double y)
    {
        // Sem ponto na tela, o nó fica onde está.
        Vetor3 livre = Vista.PontoDaTela(x, y) ?? Modelo.Nos[_noArrastado].Posicao;
        // The node under the cursor is looked up only with snapping on; the dragged node itself is
        // never its own target.
        int barra = Engate ? NoSob(x, y) : -1;

        if (barra >= 0 && barra != _noArrastado)
        {
            return Modelo.Nos[barra].Posicao;
        }

        // A grid of 1e-9 or less counts as off, which also avoids dividing by zero in NaGrade.
        return GradeM > 1e-9 ? NaGrade(livre) : livre;
    }

    /// <summary>Arredonda o ponto livre para a grade, no plano da vista.</summary>
    private Vetor3 NaGrade(Vetor3 p)
    {
        (double x, double y, _) = Vista.NoPlano(p);
        // For example, with a 0.5 grid, 1.26 rounds to 2.5 halves and lands on 1.0 by banker's
        // rounding, while 1.3 lands on 1.5.
        double px = Math.Round(x / GradeM) * GradeM;
        double py = Math.Round(y / GradeM) * GradeM;
        return Vista.DoPlano(px, py);
    }

    /// <summary>Esc: solta a janela ou desiste do clique de barras em curso.</summary>
    public void Cancelar()
    {
        // Esc works in stages: first the pending distance, then the typed text, and only then the
        // step in progress.
        if (_pendente is not null)
        {
            CancelarPendente();
            return;
        }

        if (_digitado.Length > 0)
        {
            _digitado = "";
            Redesenhar?.Invoke();

            return;
        }

        _pressionado = null;
        _arrastando = false;
        _noArrastado = -1;

        // When several steps are open, the last matching message wins, but all of them are cleared
        // below.
        if (_inicioDaBarra is not null)
        {
            Recado = "Sequência de barras terminada.";
        }

        if (_base is not null)
        {
            Recado = _copias > 0
                ? $"Cópia terminada ({_copias})."
                : "Ponto de base descartado: clique outro, ou Esc sai da ferramenta.";
        }

        if (_primeiroNo >= 0)
        {
            Recado = "Primeiro nó descartado.";
        }

        if (_limite is not null)
        {
            Recado = "Limite descartado: clique outro.";
        }

        if (_nosParaLigar.Count > 0)
        {
            Recado = "Nós descartados.";
        }

        if (_banzoDeCima is not null)
        {
            Recado = "Banzo de cima descartado.";
        }

        if (_medirDe is not null)
        {
            Recado = "Medida descartada.";
        }

        _limite = null;
        _nosParaLigar.Clear();
        _banzoDeCima = null;
        _medirDe = null;

        _inicioDaBarra = null;
        _base = null;
        _copias = 0;

        _primeiroNo = -1;
        // The stopped guide is dropped too, so the next move snaps afresh.
        _guia = null;

        Redesenhar?.Invoke();
    }

    /// <summary>O cursor saiu da tela: o engate some.</summary>
    public void Sair()
    {
        _cursor = null;
        _pontoDoCursor = null;
        // Both indices go to -1, so nothing stays highlighted as hovered.
        _noSob = _barraSob = -1;
        Redesenhar?.Invoke();
    }
}
