using NordaVex.Core.Geometry;

namespace NordaVex.Core.Building
{
    /// <summary>
    /// Aplica uma <see cref="Transform2"/> a um elemento construtivo, reposicionando a geometria
    /// própria dele e a dos elementos embutidos — o coração de espelhar, copiar e arrastar.
    /// </summary>
    public static class ElementTransformer
    {
        /// <summary>
        /// Transforma o elemento no lugar. Devolve <c>false</c> se o tipo de elemento não é
        /// reconhecido aqui.
        /// </summary>
        public static bool Transformar(BuildingElement elemento, Transform2 t)
        {
            // A negative determinant means a mirror, which flips handedness on walls and their
            // openings.
            bool reflete = t.Determinant < 0;
            switch (elemento)
            {
                case ColumnElement c:
                    c.Centro = t.Apply(c.Centro);
                    c.Rotacao = GirarAngulo(c.Rotacao, t);
                    return true;

                case PileElement pilar:
                    pilar.Centro = t.Apply(pilar.Centro);
                    return true;

                case DeviceElement d:
                    d.Posicao = t.Apply(d.Posicao);
                    d.Rotacao = GirarAngulo(d.Rotacao, t);
                    return true;

                case TerrainElement terreno:
                    for (int i = 0; i < terreno.Pontos.Count; i++)
                    {
                        var p = terreno.Pontos[i];
                        p.Posicao = t.Apply(terreno.Pontos[i].Posicao);
                        // The point is a value copy, so the changed copy has to be written back or
                        // the list stays as it was.
                        terreno.Pontos[i] = p; // cópia de valor: precisa voltar à lista
                    }
                    for (int i = 0; i < terreno.Plataforma.Count; i++)
                        terreno.Plataforma[i] = t.Apply(terreno.Plataforma[i]);
                    return true;

                case RoomElement r:
                    for (int i = 0; i < r.Contorno.Count; i++)
                        r.Contorno[i] = t.Apply(r.Contorno[i]);
                    r.Semente = t.Apply(r.Semente);
                    return true;

                case FurnitureElement f:
                    f.Posicao = t.Apply(f.Posicao);
                    f.Rotacao = GirarAngulo(f.Rotacao, t);
                    return true;

                case WallElement w:
                    w.Inicio = t.Apply(w.Inicio);
                    w.Fim = t.Apply(w.Fim);
                    double escala = t.AverageScale;
                    foreach (var v in w.Vaos)
                    {
                        // Opening positions are distances from the wall start, so only the scale
                        // applies; a mirror that swaps the wall ends leaves them measured from the
                        // new start.
                        v.Posicao *= escala;   // comprimento ao longo da parede, em unidades
                        if (reflete) v.AbreParaEsquerda = !v.AbreParaEsquerda;
                    }

                    // Num espelho, "esquerda" e "direita" invertem: a face externa vira a interna e
                    // vice-versa, e o deslocamento troca de sinal.
                    if (reflete)
                    {
                        // Any justification other than the two faces falls back to the axis.
                        w.Justificacao = w.Justificacao switch
                        {
                            WallLocationLine.FaceExterna => WallLocationLine.FaceInterna,
                            WallLocationLine.FaceInterna => WallLocationLine.FaceExterna,
                            _ => WallLocationLine.Eixo,
                        };
                        w.DeslocamentoM = -w.DeslocamentoM;
                    }
                    return true;

                case BeamElement vg:
                    vg.Inicio = t.Apply(vg.Inicio);
                    vg.Fim = t.Apply(vg.Fim);
                    return true;

                case StairElement e:
                    e.Inicio = t.Apply(e.Inicio);
                    e.Fim = t.Apply(e.Fim);
                    // Width is scaled by the mean scale, so under a non uniform scale it is only
                    // approximate.
                    e.LarguraM *= t.AverageScale;
                    return true;

                case TrussElement tr:
                    tr.Inicio = t.Apply(tr.Inicio);
                    tr.Fim = t.Apply(tr.Fim);
                    return true;

                case PurlinElement pu:
                    pu.Inicio = t.Apply(pu.Inicio);
                    pu.Fim = t.Apply(pu.Fim);
                    return true;

                case AreaElement a:
                    for (int i = 0; i < a.Contorno.Count; i++)
                        a.Contorno[i] = t.Apply(a.Contorno[i]);
                    foreach (var furo in a.Furos)
                        for (int i = 0; i < furo.Count; i++)
                            furo[i] = t.Apply(furo[i]);
                    return true;

                case NetworkElement n:
                    for (int i = 0; i < n.Caminho.Count; i++)
                        n.Caminho[i] = t.Apply(n.Caminho[i]);
                    return true;

                default:
                    // Unknown element types stay untouched and the caller learns this from false.
                    return false;
            }
        }

        /// <summary>
        /// A nova posição do vão ao longo da parede depois da transformação: o ponto do vão é
        /// transformado e projetado de volta sobre a parede, preso entre as bordas pela meia
        /// largura do vão. O meio da parede quando o vão não cabe nela; <c>null</c> quando a parede
        /// tem comprimento nulo.
        /// </summary>
        public static double? ReposicionarVao(WallElement parede, OpeningElement vao,
            Transform2 t, double metrosPorUnidade)
        {
            double comprimento = parede.Comprimento;
            if (comprimento < 1e-9) return null;
            var direcao = parede.Direcao;
            var posicao = new Point2(parede.Inicio.X + direcao.X * vao.Posicao,
                                     parede.Inicio.Y + direcao.Y * vao.Posicao);
            var nova = t.Apply(posicao);
            // Projection onto the unchanged wall direction gives the new distance from the start,
            // so the wall itself should already be in its final place.
            double posicaoNova = (nova.X - parede.Inicio.X) * direcao.X
                               + (nova.Y - parede.Inicio.Y) * direcao.Y;
            // Example: a 0.9 m opening at 0.01 m per unit gives a half width of 45 units.
            double meiaLargura = metrosPorUnidade > 1e-12
                ? vao.LarguraEfetivaM / 2.0 / metrosPorUnidade : 0;
            // An opening as wide as the wall or wider is centred, since the clamp range would be
            // empty.
            return 2 * meiaLargura >= comprimento ? comprimento / 2.0
                : Math.Clamp(posicaoNova, meiaLargura, comprimento - meiaLargura);
        }

        /// <summary>Gira um ângulo pela parte linear da transformação: o ângulo da direção
        /// transformada, ou o próprio ângulo quando essa direção se anula.</summary>
        private static double GirarAngulo(double angulo, Transform2 t)
        {
            // Rotating a unit vector carries the angle through rotation and mirror alike; a mirror
            // gives the reflected angle.
            var d = t.ApplyDirection(new Point2(Math.Cos(angulo), Math.Sin(angulo)));
            // A transform that collapses this direction keeps the old angle rather than returning
            // Atan2 of zero.
            return Math.Abs(d.X) + Math.Abs(d.Y) < 1e-15 ? angulo : Math.Atan2(d.Y, d.X);
        }
    }
}
