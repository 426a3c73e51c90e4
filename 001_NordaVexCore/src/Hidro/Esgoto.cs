using System.Collections.Generic;
using System.Linq;

namespace NordaVex.Core.Hidro;

public static class Esgoto
{
    /// <summary>Declividade máxima de qualquer tubo do esgoto predial (Seção 8).</summary>
    public const double DeclividadeMaxima = 0.05;

    /// <summary>UHC e maior desconector de um aparelho (tabelas 2 e 3 da norma).</summary>
    public static (double Uhc, int MaiorDesconector) DoAparelho(Aparelho a) => a switch
    {
        Aparelho.BaciaSanitaria => (6, 100),
        Aparelho.BanheiraResidencial => (2, 40),
        Aparelho.Bebedouro => (0.5, 40),
        Aparelho.Bide => (1, 40),
        Aparelho.ChuveiroResidencial => (2, 40),
        Aparelho.ChuveiroColetivo => (4, 40),
        Aparelho.LavatorioResidencial => (1, 40),
        Aparelho.LavatorioUsoGeral => (2, 40),
        Aparelho.MictorioValvulaDeDescarga => (6, 75),
        Aparelho.MictorioCaixaDeDescarga => (5, 50),
        Aparelho.MictorioDescargaAutomatica => (2, 40),
        Aparelho.PiaDeCozinhaResidencial => (3, 50),
        Aparelho.PiaDeCozinhaIndustrialPreparacao => (3, 50),
        Aparelho.PiaDeCozinhaIndustrialPanelas => (4, 50),
        Aparelho.TanqueDeLavarRoupas => (3, 40),
        Aparelho.MaquinaDeLavarLoucas => (2, 50),
        _ => (3, 50),
    };

    /// <summary>
    /// Fixture units above 5 fall to DN 100, and so does any unknown fixture size.
    /// </summary>
    public static int DnPelaUhcDoAparelho(double uhc) => uhc switch { <= 2 => 40, <= 3 => 50, <= 5 => 75, _ => 100 };

    /// <summary>
    /// Ramal de descarga de um grupo de aparelhos pela soma das UHC (Seção 8.3). Acima de 160 UHC
    /// passa para o coletor predial — devolve null.
    /// </summary>
    public static int? DnDoRamalDeEsgoto(double uhc) => uhc switch
    {
        <= 3 => 40,
        <= 6 => 50,
        <= 20 => 75,
        <= 160 => 100,
        _ => null,
    };

    /// <summary>
    /// Tubo de queda para o total de UHC do prédio (Seção 8.5.2). O valor muda conforme o prédio tenha
    /// mais de três pavimentos.
    /// </summary>
    public static int? DnDoTuboDeQueda(double uhc, bool maisDeTresPavimentos)
    {
        foreach (var (dn, limiteAte3, limiteAcima3) in TubosDeQueda)
        {
            // A building over three storeys uses the higher limit. Example: 300 units fits DN 100
            // above three storeys (limit 500) but needs DN 150 otherwise (limit 240).
            double limite = maisDeTresPavimentos ? limiteAcima3 : limiteAte3;
            if (uhc <= limite) return dn;
        }
        // Above the last row, 6000 or 8400 units, no size is given.
        return null;
    }

    private static readonly (int Dn, double Ate3, double AcimaDe3)[] TubosDeQueda =
    {
        (40, 4, 8), (50, 10, 24), (75, 30, 70), (100, 240, 500),
        (150, 960, 1900), (200, 2200, 3600), (250, 3800, 5600), (300, 6000, 8400),
    };

    /// <summary>
    /// Subcoletor predial pela combinação de declividade e UHC (Seção 8.5.3). Devolve null se a
    /// declividade for menor que 0,5% ou o total não couber em nenhum tubo da tabela.
    /// </summary>
    public static int? DnDoSubcoletor(double uhc, double declividade)
    {
        double[] decs = { 0.005, 0.01, 0.02, 0.04 };
        int coluna = -1;
        // The loop keeps the last slope reached, so the rightmost column the installation meets is
        // used, e.g. 0.03 selects the 2% column. The 1e-12 margin lets 0.01 computed as 0.00999…
        // still count as 1%.
        for (int i = 0; i < decs.Length; i++)
            if (declividade >= decs[i] - 1e-12) coluna = i; // a maior declividade da tabela que a instalação atinge
        if (coluna < 0) return null; // menor que 0,5%: fora da tabela

        foreach (var (dn, somaPorCoeficiente) in Subcoletores)
        {
            // A zero entry means the table has no value for that pipe at that slope, so it is
            // skipped, not read as a 0-unit limit. At 0.5%, DN 100 and 150 are passed over and the
            // smallest answer is DN 200.
            if (somaPorCoeficiente[coluna] <= 0) continue;
            if (uhc <= somaPorCoeficiente[coluna]) return dn;
        }
        return null;
    }

    private static readonly (int Dn, double[] PorDeclividade)[] Subcoletores =
    {
        (100, new[] { 0.0, 180, 216, 250 }),
        (150, new[] { 0.0, 700, 840, 1000 }),
        (200, new[] { 1400.0, 1600, 1920, 2300 }),
        (250, new[] { 2500.0, 2900, 3500, 4200 }),
        (300, new[] { 3900.0, 4600, 5600, 6700 }),
        (400, new[] { 7000.0, 8300, 10000, 12000 }),
    };

    /// <summary>
    /// Declividade mínima do coletor (Seção 8.5.4): 1% para DN acima de 75, 2% nos demais.
    /// Devolve a declividade como fração.
    /// </summary>
    public static double DeclividadeMinima(int dn) => dn > 75 ? 0.01 : 0.02;

    /// <summary>
    /// Distância máxima aceita entre uma conexão de ramal e o tubo ventilador (Seção 9.4.1, tabela 17):
    /// 1,00 / 1,20 / 1,80 / 2,40. Devolve null para DN fora da tabela.
    /// </summary>
    public static double? DistanciaMaximaAoVentilador(int dnDoRamalDeDescarga) => dnDoRamalDeDescarga switch
    {
        40 => 1.00,
        50 => 1.20,
        75 => 1.80,
        100 => 2.40,
        _ => null,
    };

    /// <summary>
    /// Ventilação de um grupo pela soma das UHC (Seção 9.4.1, tabela 16). A coluna muda conforme o grupo
    /// contenha ou não bacia sanitária.
    /// Devolve null acima de 36 UHC (grupo sem bacia) ou 60 (com bacia), que pedem outro tratamento.
    /// </summary>
    public static int? DnDoRamalDeVentilacao(double uhc, bool grupoComBacia)
    {
        if (grupoComBacia)
            return uhc <= 17 ? 50 : (uhc <= 60 ? 75 : null);
        return uhc <= 12 ? 40 : (uhc <= 18 ? 50 : (uhc <= 36 ? 75 : null));
    }

    /// <summary>
    /// Soma de UHC de um coletor: o maior aparelho de cada banheiro somado entre os banheiros.
    /// </summary>
    public static double UhcResidencialDoColetor(IEnumerable<IEnumerable<Aparelho>> banheiros) =>
        banheiros.Sum(g => g.Select(DoAparelho).Select(x => x.Uhc).DefaultIfEmpty(0).Max());
}
