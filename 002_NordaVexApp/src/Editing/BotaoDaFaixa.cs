/*
 * Immutable description of one button: the command it runs, its name, icon, hint and display
 * flags.
 */
namespace NordaVex.App.Editing
{
    public sealed record BotaoDaFaixa(
        AppCommand Comando,
        string Nome,
        string Icone,
        string Dica,
        bool Grande = false,
        bool SoNoMenu = false,
        string Rotulo = null)
    {
        /// <summary>
        /// Falls back to Nome whenever no Rotulo was given.
        /// </summary>
        public string RotuloNaFaixa => Rotulo ?? Nome;
    }
}
