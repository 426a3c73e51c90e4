/*
 * Sizes the mezzanine's concrete slab, beams and columns, and checks floor vibration. LajeEVigas
 * sizes the slab first, accepting a candidate only if its own frequency clears 1.3 times the
 * required value. It then sizes the beam for half the slab span, accepting a candidate only when
 * Vibracao passes for that slab and beam together. Dimensionar uses the resulting column loads and
 * tries growing column sections until one can be reinforced. Vibracao derives the floor frequency
 * from the summed midspan deflections of slab and beam under g + ψ₁·q.
 */
using System;
using System.Collections.Generic;
using NordaVex.Structural.Design;
using NordaVex.Structural.Design.Concrete;
using NordaVex.Structural.Materials;
using NordaVex.Structural.Model;
using DurabilidadeDoConcreto = NordaVex.Structural.Design.Concrete.Durabilidade;

namespace NordaVex.Structural.Building;

/// <summary>O mezanino do galpão: laje, vigas e pilares de concreto, com a vibração do piso.</summary>
public static class MezaninoDoGalpao
{
  public const double ApoioAlemDaFace = 0.15;

  /// <summary>A laje e a viga do mezanino, e as cargas permanente e variável que a viga leva a cada pilar.</summary>
  public static (PecaFletidaDimensionada, ResultadoDaVerificacao, PecaFletidaDimensionada, ResultadoDaVerificacao, double, double) LajeEVigas(
      ProjetoDeGalpao p, DadosDoMezanino d)
  {
    FatoresPsi psi = d.Psi;
    DadosDeDurabilidade durabilidade = Durabilidade(p, d);
    bool alveolar = d.Laje == LajeDoMezanino.Alveolar;
    var protensaoDaLaje = new OpcoesDaProtensao(
        alveolar ? Cordoalha.Cp190Rb95 : Cordoalha.Cp190Rb127, d.Classe, p.ConcretoNaIdadeDeIcamento, p.UmidadeRelativaPercentual,
        1, 80, 6, true,
        DurabilidadeDoConcreto.Cobrimento(durabilidade, alveolar ? PecaDeConcreto.LajeAlveolar : PecaDeConcreto.LajeProtendida, d.Concreto).Metros);
    // The topping is taken at 25 kN/m³ times its thickness, added to the finish load.
    double revestimento = d.RevestimentoKnM2 + 25 * d.CapaM;

    var (laje, verificacaoDaLaje) = PecaFletida.DimensionarLaje(
        alveolar, d.ProfundidadeM, revestimento, d.SobrecargaKnM2, psi.Psi1, psi.Psi2, d.Concreto, p.AcoDaArmadura, protensaoDaLaje,
        candidata => LajeSozinha(p, d, candidata) >= 1.3 * d.FrequenciaExigidaHz);

    double largura = laje.Secao.Largura;
    double pesoDaLaje = laje.Secao.PesoPorMetro / largura;
    // Each beam carries a strip half the slab span wide.
    double faixa = d.ProfundidadeM / 2;
    var cargas = new CargasDaPeca(p.EspacamentoRealM, (pesoDaLaje + revestimento) * faixa, d.SobrecargaKnM2 * faixa, psi.Psi1, psi.Psi2);
    OpcoesDaProtensao? protensaoDaViga = d.VigaProtendida
        ? new OpcoesDaProtensao(Cordoalha.Cp190Rb127, d.Classe, p.ConcretoNaIdadeDeIcamento, p.UmidadeRelativaPercentual,
            1, 80, 6, true, DurabilidadeDoConcreto.Cobrimento(durabilidade, PecaDeConcreto.VigaProtendida, d.Concreto).Metros)
        : null;

    var (viga, verificacaoDaViga) = PecaFletida.DimensionarViga(
        "Viga do mezanino", cargas, d.Concreto, p.AcoDaArmadura, protensaoDaViga, p.IdadeNoCarregamentoDias,
        DurabilidadeDoConcreto.Cobrimento(durabilidade, PecaDeConcreto.PilarOuViga, d.Concreto).Metros,
        candidata => Vibracao(p, d, laje, candidata).Passa);

    double vao = p.EspacamentoRealM;
    // Per-metre loads are multiplied by one full bay length to give the load per column.
    double permanente = (cargas.PermanenteKnM + viga.PesoPorMetroKn) * vao;
    double variavel = cargas.VariavelKnM * vao;
    return (laje, verificacaoDaLaje, viga, verificacaoDaViga, permanente, variavel);
  }

  public static DadosDeDurabilidade Durabilidade(ProjetoDeGalpao p, DadosDoMezanino d) => p.Durabilidade with { Classe = d.Classe };

  /// <summary>Da carga da viga no consolo: meia altura do pilar mais o apoio além da face.</summary>
  public static double Excentricidade(double alturaDoPilar) => alturaDoPilar / 2 + ApoioAlemDaFace;

  public static MezaninoCalculado Dimensionar(ProjetoDeGalpao p, DadosDoMezanino d)
  {
    var (laje, verificacaoDaLaje, viga, verificacaoDaViga, permanente, variavel) = LajeEVigas(p, d);
    double hm = d.CotaDoPisoM;
    double pesoDoPilar(double b, double h) => 25 * b * h * hm;
    // The column is treated as a cantilever fixed in the socket, so its buckling length is twice
    // its height.
    double comprimentoDeFlambagem = 2 * hm;
    double cobrimento = DurabilidadeDoConcreto.Cobrimento(Durabilidade(p, d), PecaDeConcreto.PilarOuViga, d.Concreto).Metros;
    FatoresPsi psi = d.Psi;

    (SecaoRetangular, RebarSize, int)? armado = null;
    ResultadoDaVerificacao? verificacao = null;
    // Sections are tried in this order, and the loop stops at the first one that can be
    // reinforced.
    foreach (var (b, h) in new[] { (0.2, 0.3), (0.25, 0.35), (0.3, 0.3), (0.3, 0.4), (0.4, 0.4) })
    {
      // Factor 1.3 on the column's self-weight, 1.4 on the beam's permanent and variable loads.
      double nd = 1.3 * pesoDoPilar(b, h) + 1.4 * permanente + 1.4 * variavel;
      var esforcos = new List<EsforcosDoPilar> { new EsforcosDoPilar(nd, 0, 0) };
      var secao = new SecaoRetangular { B = b, H = h, Concreto = d.Concreto, Aco = p.AcoDaArmadura, Cobrimento = cobrimento };
      // Notional thickness 2A/u in cm: 0.2×0.3 gives 2·0.06/1.0 = 0.12 m, so 12 cm.
      double fluencia = PilarEsbelto.Coeficiente(d.Concreto, p.UmidadeRelativaPercentual, 2 * b * h / (2 * (b + h)) * 100, p.IdadeNoCarregamentoDias).Item1;
      // Creep uses the quasi-permanent load, g + ψ₂·q plus the column's weight.
      var dadosDeFluencia = new DadosDeFluencia(permanente + psi.Psi2 * variavel + pesoDoPilar(b, h), 0, fluencia);
      var direcaoFraca = new DirecaoFraca(comprimentoDeFlambagem);
      armado = Nbr6118Column.ArmarParaTodas(secao, esforcos, comprimentoDeFlambagem, false, dadosDeFluencia, direcaoFraca);
      if (armado.HasValue)
      {
        verificacao = Nbr6118Column.VerificarTodas(armado.Value.Item1, esforcos, comprimentoDeFlambagem, false, "Pilar do mezanino", dadosDeFluencia, direcaoFraca);
        break;
      }
      // If no section works, the result is the failing check of the last one, 0.4×0.4.
      verificacao = Nbr6118Column.VerificarTodas(secao, esforcos, comprimentoDeFlambagem, false, "Pilar do mezanino", dadosDeFluencia, direcaoFraca);
    }

    // With no reinforced section, the column falls back to 0.4×0.4 with 12.5 mm bars and zero
    // bars.
    SecaoRetangular pilar = armado?.Item1
        ?? new SecaoRetangular { B = 0.4, H = 0.4, Concreto = d.Concreto, Aco = p.AcoDaArmadura, Cobrimento = cobrimento };
    // The array is never empty, so verificacao is set after the loop.
    verificacao!.Avisos.Add($"Pilar do mezanino {pilar.B * 100:0}×{pilar.H * 100:0} cm, {hm:0.##} m, engastado no cálice e com o topo " +
        "tomado como livre (ℓe = 2H nas duas direções); a ligação da laje como diafragma é do detalhe.");

    int porticos = p.NumeroDePorticos;
    // The 1e-9 keeps an exact fit from gaining a panel to rounding: 30 m over 1.25 m panels gives
    // 24.
    int paineis = (int)Math.Ceiling(p.ComprimentoM / laje.Secao.Largura - 1e-9);
    // The eccentricity uses the main column's depth: PilarHM 0.4 gives 0.2 + 0.15 = 0.35 m.
    return new MezaninoCalculado(
        d, laje, verificacaoDaLaje, viga, verificacaoDaViga, pilar,
        armado?.Item2 ?? new RebarSize(12.5), armado?.Item3 ?? 0, verificacao,
        paineis, 2 * (porticos - 1), porticos, permanente, variavel, Excentricidade(p.PilarHM))
    {
      VerificacaoDaVibracao = Vibracao(p, d, laje, viga),
    };
  }

  /// <summary>A frequência da laje sozinha, biapoiada no vão do mezanino.</summary>
  public static double LajeSozinha(ProjetoDeGalpao p, DadosDoMezanino d, PecaFletidaDimensionada laje)
  {
    double revestimento = d.RevestimentoKnM2 + 25 * d.CapaM;
    // Vibrating mass per slab unit: self-weight plus finish and ψ₁ times live load over its width.
    double carga = laje.PesoPorMetroKn + (revestimento + d.Psi.Psi1 * d.SobrecargaKnM2) * laje.Secao.Largura;
    // Midspan deflection of a simply supported span, 5qL⁴/(384·E·I).
    return FrequenciaPeloDeslocamento(5 * carga * Math.Pow(d.ProfundidadeM, 4) / (384 * d.Concreto.Ecs * laje.Secao.Inercia));
  }

  /// <summary>f = 17,76/√(δ, mm); sem deslocamento, infinita.</summary>
  public static double FrequenciaPeloDeslocamento(double deslocamentoM)
  {
    // Zero, negative or NaN deflection all give infinity, since the negated comparison also
    // catches NaN.
    if (!(deslocamentoM > 1e-12)) return double.PositiveInfinity;
    // Example: δ = 5 mm gives 17.76/√5 ≈ 7.94 Hz.
    return 17.76 / Math.Sqrt(deslocamentoM * 1000);
  }

  public static ResultadoDaVerificacao Vibracao(ProjetoDeGalpao p, DadosDoMezanino d, PecaFletidaDimensionada laje, PecaFletidaDimensionada viga)
  {
    double ecs = d.Concreto.Ecs;
    FatoresPsi psi = d.Psi;
    double revestimento = d.RevestimentoKnM2 + 25 * d.CapaM;
    double largura = laje.Secao.Largura;
    double vaoDaLaje = d.ProfundidadeM;
    double cargaDaLaje = laje.PesoPorMetroKn + (revestimento + psi.Psi1 * d.SobrecargaKnM2) * largura;
    double flechaDaLaje = 5 * cargaDaLaje * Math.Pow(vaoDaLaje, 4) / (384 * ecs * laje.Secao.Inercia);
    double faixa = d.ProfundidadeM / 2;
    double vaoDaViga = p.EspacamentoRealM;
    double cargaDaViga = (laje.PesoPorMetroKn / largura + revestimento + psi.Psi1 * d.SobrecargaKnM2) * faixa + viga.PesoPorMetroKn;
    double inercia = viga.Secao.Inercia;
    string qualInercia = "Ic";

    // Only reinforced beams with a known bar get a cracked-section inertia; prestressed beams keep
    // the gross Ic.
    if (!viga.Protendida && viga.Bitola is RebarSize bitola)
    {
      SecaoPreMoldada secao = viga.Secao;
      // Effective depth: height minus cover, a fixed 0.0063 m and half the bar diameter.
      double alturaUtil = secao.Altura - viga.CobrimentoM - 0.0063 - bitola.Diametro / 2;
      double areaDeAco = viga.Barras * bitola.Area;
      // Steel modulus 2.1e8 kN/m² divided by the concrete's Ecs gives the modular ratio.
      double alfaE = 2.1e8 / ecs;
      double bw = secao.Bw;
      double a = alfaE * areaDeAco / bw;
      // Root of bw·x²/2 = αE·As·(d − x), the neutral axis of the cracked section.
      double linhaNeutra = a * (-1 + Math.Sqrt(1 + 2 * alturaUtil / a));
      double inerciaFissurada = bw * linhaNeutra * linhaNeutra * linhaNeutra / 3
                                + alfaE * areaDeAco * (alturaUtil - linhaNeutra) * (alturaUtil - linhaNeutra);
      double momentoAtuante = cargaDaViga * vaoDaViga * vaoDaViga / 8;
      double momentoDeFissuracao = secao.AlfaDeFissuracao * d.Concreto.Fctm * secao.Inercia / secao.Yc;
      // Branson weight (Mr/Ma)³, capped at 1; with no acting moment the full Ic is kept.
      double razao = momentoAtuante > 1e-12 ? Math.Min(1, Math.Pow(momentoDeFissuracao / momentoAtuante, 3)) : 1;
      // The min keeps the equivalent inertia from ever exceeding Ic.
      inercia = Math.Min(secao.Inercia, razao * secao.Inercia + (1 - razao) * inerciaFissurada);
      qualInercia = "Ieq (Branson)";
    }

    double flechaDaViga = 5 * cargaDaViga * Math.Pow(vaoDaViga, 4) / (384 * ecs * inercia);
    double frequencia = FrequenciaPeloDeslocamento(flechaDaLaje + flechaDaViga);
    double exigida = d.FrequenciaExigidaHz;
    // The storage rule applies only when no critical frequency is given and the use is storage.
    bool deposito = !d.FrequenciaCriticaHz.HasValue && d.Uso == UsoDoPiso.Deposito;

    var r = new ResultadoDaVerificacao
    {
      Peca = "Piso do mezanino",
      Perfil = laje.Secao.Nome + " sobre " + viga.Secao.Nome,
    };
    r.Acrescentar("Vibração do piso",
        deposito ? "NBR 8800:2008, L.1.2 (por analogia)" : "NBR 6118:2014, 23.3 e tabela 23.1",
        exigida, frequencia, "Hz",
        $"massa g + ψ₁·q (ψ₁ = {psi.Psi1:0.0}); laje {vaoDaLaje:0.##} m: δ = {flechaDaLaje * 1000:0.##} mm (Ic); viga {vaoDaViga:0.##} m: " +
        $"δ = {flechaDaViga * 1000:0.##} mm ({qualInercia}); f = 17,76/√(δ, mm) = {frequencia:0.##} Hz ≥ " +
        (deposito
            ? $"{exigida:0.##} Hz (depósito: o mínimo absoluto)"
            : $"1,2·fcrit = 1,2·{d.FrequenciaCriticaEfetivaHz:0.0} = {exigida:0.##} Hz"),
        null);

    // Storage and residential cases without a given critical frequency add a warning explaining
    // the value used.
    if (deposito)
      r.Avisos.Add("Depósito: a tabela 23.1 da NBR 6118 não traz o caso, e o programa exige o mínimo absoluto de 3 Hz da NBR 8800 (L.1.2). Se houver gente trabalhando no piso, informe a frequência crítica (escritório: 4,0 Hz).");
    else if (!d.FrequenciaCriticaHz.HasValue && d.Uso == UsoDoPiso.Residencial)
      r.Avisos.Add("Residencial: fcrit = 4,0 Hz, o dos escritórios (a NBR 8800, L.3.2, junta os dois).");
    return r;
  }
}
