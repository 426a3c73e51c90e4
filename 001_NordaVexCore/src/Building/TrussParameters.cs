/*
 * Holds the settings for one generated truss as an immutable record with defaults, and derives the
 * values other code should use when a field is left at zero, such as the arch rise, lantern width,
 * haunch length, number of slopes and purlin spacing. Problema runs its checks in a fixed order
 * and returns the first failing message, or null when every check passes; ProblemaDoCocho is one
 * link in that chain. Static helpers map each shape and diagonal pattern to a display name and a
 * lowercase key, parse keys back with a fallback, and tell whether a pattern fits a shape.
 */
using System.Globalization;

namespace NordaVex.Core.Building;

/// <summary>
/// Os parâmetros de uma tesoura que a gente pode gerar: a forma, o padrão das diagonais, o vão, as
/// águas, a inclinação, as alturas, o espaçamento dos nós, as terças, o beiral, o cocho da calha e
/// os campos do shed, do lanternim e da alma cheia. Dá também os valores efetivos, a conferência
/// (Problema) e os nomes e chaves de cada forma e padrão.
/// </summary>
public sealed record TrussParameters
{
    public const double AfastamentoDasTercasDaCumeeiraM = 0.3;

    public FormaDaTesoura Forma
    {
        get;
        init;
    } = FormaDaTesoura.Trapezoidal;

    public PadraoDeDiagonais Padrao
    {
        get;
        init;
    } = PadraoDeDiagonais.Howe;

    public double VaoM
    {
        get;
        init;
    } = 15;

    public int Aguas
    {
        get;
        init;
    } = 2;

    public double InclinacaoPercentual
    {
        get;
        init;
    } = 10;

    public double AlturaNoApoioM
    {
        get;
        init;
    } = 0.5;

    public double AlturaDaTrelicaM
    {
        get;
        init;
    } = 0.8;

    public double FlechaDoArcoM
    {
        get;
        init;
    }

    public bool BanzoInferiorCurvo
    {
        get;
        init;
    }

    public double EspacamentoDosNosM
    {
        get;
        init;
    } = 1.5;

    public int PaineisPorAgua
    {
        get;
        init;
    }

    public int TercasACadaNos
    {
        get;
        init;
    }

    // Guardado como texto para a igualdade do record comparar o conteúdo da lista.
    private readonly string _invertidas = "";

    /// <summary>
    /// The init accessor drops negatives, removes duplicates and sorts, so {5, -1, 2, 5} is stored
    /// as "2,5" and read back as [2, 5]. Two records given the same indices in any order therefore
    /// compare equal. Each get builds a new list, so changing the returned list leaves the record
    /// unchanged.
    /// </summary>
    public IReadOnlyList<int> DiagonaisInvertidas
    {
        get
        {
            // An empty text means no inverted diagonals; splitting it would give one empty piece,
            // which int.Parse would reject.
            if (_invertidas.Length != 0)
            {
                return _invertidas.Split(',').Select(int.Parse).ToList();
            }
            return new List<int>();
        }
        init
        {
            _invertidas = string.Join(",", value.Where(i => i >= 0).Distinct().Order());
        }
    }

    /// <summary>Com TercasACadaNos em 0, calcula quantos painéis cabem entre uma terça e outra.</summary>
    public int TercasACadaNosEfetivo
    {
        // An explicit value of 1 or more wins. Otherwise the purlin step comes from dividing the
        // panels per slope by the number of node spaces along the slope. Example with the defaults
        // (trapezoidal, two slopes, 15 m span, 10%, 1.5 m spacing) and 12 panels: the slope is 7.5
        // × √1.01 ≈ 7.54 m. That gives 7.54 / 1.5 ≈ 5.02, which rounds up to 6 spaces, so 12 / 6 =
        // 2.
        get
        {
            if (TercasACadaNos >= 1)
            {
                return TercasACadaNos;
            }
            if (PaineisPorAgua <= 0)
            {
                return 1;
            }
            var semInclinacao = Forma is FormaDaTesoura.Plana or FormaDaTesoura.Arco;
            // Flat and arch shapes always measure half the span with no slope. Other single-slope
            // shapes use the full span.
            var semiVao = AguasEfetivas >= 2 || semInclinacao ? VaoM / 2.0 : VaoM;
            var inclinacao = semInclinacao ? 0.0 : Math.Max(InclinacaoPercentual, 0) / 100.0;
            var comprimento = semiVao * Math.Sqrt(1 + inclinacao * inclinacao);
            // The spacing is floored at 0.2 m so a zero or tiny value cannot blow up the division.
            // Subtracting 1e-9 keeps an exact fit from rounding up: a flat 15 m truss gives 7.5 /
            // 1.5 = 5 spaces, not 6.
            var nos = Math.Max(1, (int)Math.Ceiling(comprimento / Math.Max(EspacamentoDosNosM, 0.2) - 1e-9));
            return Math.Max(1, PaineisPorAgua / nos);
        }
    }

    public double BeiralM
    {
        get;
        init;
    }

    public double CochoLarguraM
    {
        get;
        init;
    }

    public double CochoAlturaM
    {
        get;
        init;
    } = 0.3;

    public LadoDoCocho CochoLados
    {
        get;
        init;
    }

    /// <summary>
    /// Checks run only when TemCocho holds. The last check keeps the trough bottom 10 cm above the
    /// bottom chord. Example: trapezoidal, 0.5 m at the support, 10%, 1 m width and 0.3 m depth
    /// gives 0.5 + 0.1 − 0.3 = 0.3, which passes. A triangular truss counts zero height at the
    /// support, so the same trough gives −0.2 and fails.
    /// </summary>
    public string? ProblemaDoCocho()
    {
        if (!TemCocho)
        {
            return null;
        }
        if (CochoLarguraM > VaoM / 4.0)
        {
            return "O cocho da calha tem de ficar dentro de um quarto do vão.";
        }
        if (CochoAlturaM < 0.05)
        {
            return "O cocho da calha tem de ter pelo menos 5 cm de altura.";
        }
        var inclinacao = Math.Max(InclinacaoPercentual, 0) / 100.0;
        var alturaNoApoio = Forma == FormaDaTesoura.Triangular ? 0.0 : Math.Max(AlturaNoApoioM, 0);
        if (alturaNoApoio + inclinacao * CochoLarguraM - CochoAlturaM < 0.1)
        {
            return "O cocho da calha é fundo demais: o fundo dele tem de ficar pelo menos 10 cm acima do banzo de baixo.";
        }
        return null;
    }

    public bool TemCocho
    {
        get
        {
            // The pattern binds before &&, so this means a width above 1e-9 and a shape of
            // trapezoidal or triangular. Every other shape skips the gutter checks in Problema.
            return CochoLarguraM > 1e-9 && Forma is FormaDaTesoura.Trapezoidal or FormaDaTesoura.Triangular;
        }
    }

    public int DentesDoShed
    {
        get;
        init;
    } = 3;

    public double InclinacaoDoVidroGraus
    {
        get;
        init;
    } = 90;

    public double LarguraDoLanternimM
    {
        get;
        init;
    }

    public double AlturaDoLanternimM
    {
        get;
        init;
    } = 0.6;

    public double ComprimentoDaMisulaM
    {
        get;
        init;
    }

    public bool TercaDuplaNaCumeeira
    {
        get;
        init;
    } = true;

    public double ComprimentoDaMisulaDaCumeeiraM
    {
        get;
        init;
    }

    public double FlechaEfetivaM
    {
        get
        {
            // Written as !(x > 1e-9) so zero, negative and NaN values all fall back to span / 8.
            // For a 15 m span that is 1.875 m.
            if (!(FlechaDoArcoM > 1e-9))
            {
                return VaoM / 8.0;
            }
            return FlechaDoArcoM;
        }
    }

    public double LarguraEfetivaDoLanternimM
    {
        get
        {
            if (!(LarguraDoLanternimM > 1e-9))
            {
                // Falls back to span / 6, rounded to centimetres. A 15 m span gives 2.5 m, but a 2
                // m span gives 0.33 m, which Problema rejects for being under 40 cm.
                return Math.Round(VaoM / 6.0, 2);
            }
            return LarguraDoLanternimM;
        }
    }

    public double MisulaEfetivaM
    {
        get
        {
            if (!(ComprimentoDaMisulaM > 1e-9))
            {
                // Falls back to span / 10, rounded to centimetres; a 15 m span gives 1.5 m.
                return Math.Round(VaoM / 10.0, 2);
            }
            return ComprimentoDaMisulaM;
        }
    }

    public int AguasEfetivas
    {
        get
        {
            // Arch and lantern always have two slopes, and flat and shed always have one. Other
            // shapes take two only when Aguas is 2 or more, so 0 or a negative value counts as
            // one.
            return Forma switch
            {
                FormaDaTesoura.Arco or FormaDaTesoura.Lanternim => 2,
                FormaDaTesoura.Plana or FormaDaTesoura.Shed => 1,
                _ => Aguas >= 2 ? 2 : 1,
            };
        }
    }

    public bool BanzoInferiorReto
    {
        get
        {
            // The bottom chord is straight except for parallel-chord and solid-web shapes, and for
            // an arch whose bottom chord is curved.
            return Forma switch
            {
                FormaDaTesoura.BanzosParalelos => false,
                FormaDaTesoura.Arco => !BanzoInferiorCurvo,
                FormaDaTesoura.AlmaCheia => false,
                _ => true,
            };
        }
    }

    /// <summary>
    /// The first failing check wins, so a bad span is reported before anything else. Slope limits
    /// are skipped for flat and arch shapes. The switch checks only the fields of the chosen shape,
    /// so leftover values for other shapes never produce a message.
    /// </summary>
    public string? Problema()
    {
        if (VaoM < 1)
        {
            return "O vão da tesoura tem de ter pelo menos 1 m.";
        }
        if (VaoM > 80)
        {
            return "O vão da tesoura passa de 80 m, fora do que o gerador cobre.";
        }
        if (EspacamentoDosNosM < 0.3 || EspacamentoDosNosM > 3.5)
        {
            return "O espaçamento dos nós (das terças) tem de ficar entre 0,3 e 3,5 m.";
        }
        if (BeiralM < 0 || BeiralM > 3)
        {
            return "O beiral tem de ficar entre 0 e 3 m.";
        }
        var problemaDoCocho = ProblemaDoCocho();
        if (problemaDoCocho != null)
        {
            return problemaDoCocho;
        }
        if (Forma is not (FormaDaTesoura.Plana or FormaDaTesoura.Arco)
            && (InclinacaoPercentual < 0 || InclinacaoPercentual > 100))
        {
            return "A inclinação tem de ficar entre 0 e 100%.";
        }
        switch (Forma)
        {
            case FormaDaTesoura.Triangular:
                if (InclinacaoPercentual < 5)
                {
                    return "A tesoura triangular precisa de pelo menos 5% de inclinação: é dela que vem a altura.";
                }
                break;
            case FormaDaTesoura.Trapezoidal:
                if (AlturaNoApoioM < 0)
                {
                    return "A altura no apoio não pode ser negativa.";
                }
                if (AlturaNoApoioM < 1e-9 && InclinacaoPercentual < 5)
                {
                    return "Sem altura no apoio, a tesoura precisa de pelo menos 5% de inclinação.";
                }
                break;
            case FormaDaTesoura.BanzosParalelos:
            case FormaDaTesoura.Plana:
                if (AlturaDaTrelicaM < 0.15)
                {
                    return "A altura entre os banzos tem de ter pelo menos 15 cm.";
                }
                break;
            case FormaDaTesoura.Arco:
                // Uses the effective rise, so an unset rise (span / 8) always falls between span /
                // 100 and span / 2.
                if (FlechaEfetivaM < VaoM / 100.0 || FlechaEfetivaM > VaoM / 2.0)
                {
                    return "A flecha do arco tem de ficar entre um centésimo e metade do vão.";
                }
                if (BanzoInferiorCurvo && AlturaDaTrelicaM < 0.15)
                {
                    return "O arco treliçado precisa de pelo menos 15 cm entre os banzos.";
                }
                if (!BanzoInferiorCurvo && AlturaNoApoioM < 0)
                {
                    return "A altura no apoio não pode ser negativa.";
                }
                break;
            case FormaDaTesoura.Shed:
                if (DentesDoShed < 1 || DentesDoShed > 12)
                {
                    return "O shed tem de ter de 1 a 12 dentes.";
                }
                if (InclinacaoDoVidroGraus < 45 || InclinacaoDoVidroGraus > 90)
                {
                    return "A face envidraçada do shed tem de ficar entre 45° e 90°.";
                }
                if (InclinacaoPercentual < 5)
                {
                    return "O shed precisa de pelo menos 5% de inclinação na água de telha.";
                }
                break;
            case FormaDaTesoura.Lanternim:
                if (LarguraEfetivaDoLanternimM < 0.4 || LarguraEfetivaDoLanternimM > VaoM / 2.0)
                {
                    return "A abertura do lanternim tem de ficar entre 40 cm e metade do vão.";
                }
                if (AlturaDoLanternimM < 0.15 || AlturaDoLanternimM > 3)
                {
                    return "A altura do lanternim tem de ficar entre 15 cm e 3 m.";
                }
                if (AlturaNoApoioM < 0)
                {
                    return "A altura no apoio não pode ser negativa.";
                }
                break;
            case FormaDaTesoura.AlmaCheia:
                if (MisulaEfetivaM < 0 || MisulaEfetivaM > VaoM / 3.0)
                {
                    return "A mísula tem de ficar entre zero e um terço do vão.";
                }
                if (ComprimentoDaMisulaDaCumeeiraM < 0 || ComprimentoDaMisulaDaCumeeiraM > VaoM / 4.0)
                {
                    return "A mísula da cumeeira tem de ficar entre zero e um quarto do vão.";
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Enum values without a case fall back to their member name.
    /// </summary>
    public static string Nome(FormaDaTesoura forma)
    {
        return forma switch
        {
            FormaDaTesoura.Trapezoidal => "Trapezoidal",
            FormaDaTesoura.Triangular => "Triangular",
            FormaDaTesoura.BanzosParalelos => "Banzos paralelos",
            FormaDaTesoura.Plana => "Plana (viga treliçada)",
            FormaDaTesoura.Arco => "Arco",
            FormaDaTesoura.Shed => "Shed (dente de serra)",
            FormaDaTesoura.Lanternim => "Com lanternim",
            FormaDaTesoura.AlmaCheia => "Alma cheia (viga I)",
            _ => forma.ToString(),
        };
    }

    public static string Nome(PadraoDeDiagonais padrao)
    {
        return padrao switch
        {
            PadraoDeDiagonais.Howe => "Howe",
            PadraoDeDiagonais.Pratt => "Pratt",
            PadraoDeDiagonais.Warren => "Warren",
            PadraoDeDiagonais.WarrenComMontantes => "Warren com montantes",
            PadraoDeDiagonais.Belga => "Belga",
            PadraoDeDiagonais.Fink => "Fink (W)",
            PadraoDeDiagonais.Automatico => "Automático (pelo esforço)",
            _ => padrao.ToString(),
        };
    }

    /// <summary>
    /// Produces the lowercase member name, for example "banzosparalelos". FormaDe parses ignoring
    /// case, so the key maps back to the same shape.
    /// </summary>
    public static string Chave(FormaDaTesoura forma)
    {
        return forma.ToString().ToLowerInvariant();
    }

    public static string Chave(PadraoDeDiagonais padrao)
    {
        return padrao.ToString().ToLowerInvariant();
    }

    public static FormaDaTesoura FormaDe(string chave)
    {
        // IsDefined rejects numeric text such as "99", which TryParse would turn into an undefined
        // value. Any unknown key yields Trapezoidal.
        if (!Enum.TryParse<FormaDaTesoura>(chave, true, out var forma) || !Enum.IsDefined(forma))
        {
            return FormaDaTesoura.Trapezoidal;
        }
        return forma;
    }

    public static PadraoDeDiagonais PadraoDe(string chave)
    {
        // Unknown or numeric-only keys fall back to Howe.
        if (!Enum.TryParse<PadraoDeDiagonais>(chave, true, out var padrao) || !Enum.IsDefined(padrao))
        {
            return PadraoDeDiagonais.Howe;
        }
        return padrao;
    }

    /// <summary>
    /// Fink needs a trapezoidal or triangular shape with at least two slopes. Belga accepts
    /// trapezoidal, triangular and lantern shapes. Automatico accepts anything but shed and solid
    /// web, and the rest accept anything but solid web. This uses the aguas argument as given, not
    /// AguasEfetivas.
    /// </summary>
    public static bool PadraoServe(FormaDaTesoura forma, PadraoDeDiagonais padrao, int aguas)
    {
        return padrao switch
        {
            PadraoDeDiagonais.Fink => forma is FormaDaTesoura.Trapezoidal or FormaDaTesoura.Triangular && aguas >= 2,
            PadraoDeDiagonais.Belga => forma is FormaDaTesoura.Trapezoidal or FormaDaTesoura.Triangular or FormaDaTesoura.Lanternim,
            PadraoDeDiagonais.Automatico => forma is not (FormaDaTesoura.Shed or FormaDaTesoura.AlmaCheia),
            _ => forma != FormaDaTesoura.AlmaCheia,
        };
    }

    /// <summary>
    /// The pt-BR culture with "0.##" writes 12.5 as "12,5" and 15 as "15". The defaults print
    /// "Trapezoidal Howe, vão 15 m". The solid-web shape leaves out the pattern because PadraoServe
    /// rejects every pattern for it.
    /// </summary>
    public override string ToString()
    {
        var vao = VaoM.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
        if (Forma != FormaDaTesoura.AlmaCheia)
        {
            return $"{Nome(Forma)} {Nome(Padrao)}, vão {vao} m";
        }
        return Nome(Forma) + ", vão " + vao + " m";
    }
}
