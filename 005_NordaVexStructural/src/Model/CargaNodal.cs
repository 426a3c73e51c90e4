namespace NordaVex.Structural.Model
{
    /// <summary>
    /// Carga concentrada aplicada em um nó: força nas direções globais X e Y e momento em Z.
    /// </summary>
    public readonly record struct CargaNodal(
        No No,
        double Fx,
        double Fy,
        double Mz);
}
