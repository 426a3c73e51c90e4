using System.Collections.Generic;

namespace NordaVex.Structural.Design.Connections;

/// <summary>
/// O CATÁLOGO DAS CLASSES DE PARAFUSO: <c>ASTM A325</c> (alta resistência, Fub 825 MPa), <c>ASTM A307</c> (comum,
/// Fub 415 MPa), <c>ASTM A490</c> (alta resistência, Fub 1035 MPa) e, para chumbador, <c>barra redonda ASTM A36 /
/// F1554 gr. 36</c> (Fub 400 MPa). Fub em kN/m².
/// </summary>
public sealed record ClasseDeParafuso(string Nome, double Fub, bool AltaResistencia = false)
{
    /// <summary>A-325 — alta resistência, Fub 825 MPa.</summary>
    public static readonly ClasseDeParafuso A325 = new("ASTM A325", 825_000, true);
    /// <summary>A-307 — parafuso comum, Fub 415 MPa.</summary>
    public static readonly ClasseDeParafuso A307 = new("ASTM A307", 415_000);
    /// <summary>A-490 — alta resistência, Fub 1035 MPa.</summary>
    public static readonly ClasseDeParafuso A490 = new("ASTM A490", 1_035_000, true);
    /// <summary>Barra redonda ASTM A36 / F1554 gr. 36 para chumbador — Fub 400 MPa.</summary>
    public static readonly ClasseDeParafuso ChumbadorA36 = new("barra redonda ASTM A36 / F1554 gr. 36", 400_000);

    /// <summary>O catálogo de uso corrente, na ordem em que o projetista pensa.</summary>
    public static IReadOnlyList<ClasseDeParafuso> Catalogo { get; } = [A325, A307, A490, ChumbadorA36];
}
