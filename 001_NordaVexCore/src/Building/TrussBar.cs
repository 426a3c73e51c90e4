using System.Linq;

namespace NordaVex.Core.Building
{
    /// <summary>
    /// Barra da treliça: liga duas extremidades (nós) e tem uma espécie, um grupo de perfil e vínculos próprios.
    /// </summary>
    /// <param name="A">Índice of the barra's extremidade inicial.</param>
    /// <param name="B">Índice of the barra's extremidade final.</param>
    /// <param name="Especie">Espécie de barra.</param>
    public sealed record TrussBar(
    int A,
    int B,
    EspecieDeBarra Especie)
    {
        /// <summary>
        /// Positional A, B and Especie seed these fields; an init-only setter in a with-expression
        /// or object initializer overwrites them afterwards, so the property bodies below must read
        /// these fields and not the primary constructor parameters.
        /// </summary>
        private readonly int _A = A;
        private readonly int _B = B;
        private readonly EspecieDeBarra _Especie = Especie;
        /// <summary>
        /// Empty means no group came from the spreadsheet: GrupoEfetivo then falls back to the
        /// group derived from Especie, so an empty string is never used as a group name itself.
        /// </summary>
        private readonly string _Grupo = "";
        /// <summary>
        /// Both hinge and envelope flags default to false and can only be set through the init
        /// accessors, since the positional constructor takes just A, B and Especie.
        /// </summary>
        private readonly bool _RotulaNoInicio = false;
        private readonly bool _RotulaNoFim = false;
        private readonly bool _Envoltoria = false;
        /// <summary>
        /// Grupo de barras referenciado (uma tabela de perfis na planilha). Barras do grupo point to the same registro de dimensões.
        /// </summary>
        public string Grupo { get => _Grupo; init => _Grupo = value; }
        /// <summary>
        /// Espécie de barra.
        /// </summary>
        public EspecieDeBarra Especie { get => _Especie; init => _Especie = value; }
        /// <summary>
        /// Índice da extremidade inicial.
        /// </summary>
        public int A { get => _A; init => _A = value; }
        /// <summary>
        /// Índice da extremidade final.
        /// </summary>
        public int B { get => _B; init => _B = value; }
        /// <summary>
        /// Indica se a barra tem rótula no início.
        /// </summary>
        public bool RotulaNoInicio { get => _RotulaNoInicio; init => _RotulaNoInicio = value; }
        /// <summary>
        /// Indica se a barra tem rótula no fim.
        /// </summary>
        public bool RotulaNoFim { get => _RotulaNoFim; init => _RotulaNoFim = value; }
        /// <summary>
        /// Indica se a barra carrega a envoltória de esforços da treliça.
        /// </summary>
        public bool Envoltoria { get => _Envoltoria; init => _Envoltoria = value; }
        /// <summary>
        /// Grupo efetivo da barra: Grupo if it is informado pela planilha; caso contrário, derived from the espécie (ver <seealso cref="GruposDaTesoura.DaEspecie"/>).
        /// </summary>
        public string GrupoEfetivo => string.IsNullOrEmpty(Grupo) ? GruposDaTesoura.DaEspecie(Especie) : Grupo;
        /// <summary>
        /// Verifies se esta barra liga os nós <paramref name="i"/> e <paramref name="j"/> (qualquer ordem).
        /// </summary>
        public bool Liga(int i, int j) => (A == i && B == j) || (A == j && B == i);
        /// <summary>
        /// Verifies se esta barra toca o nó <paramref name="i"/> (em uma das extremidades).
        /// </summary>
        public bool Toca(int i) => A == i || B == i;
    }
}
