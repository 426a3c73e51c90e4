namespace NordaVex.App.Rendering3;

/// <summary>Modo de exibição da vista 3D.</summary>
public enum Modo3D
{
    /// <summary>
    /// Sombreado comes first, so it is the default value of Modo3D.
    /// </summary>
    Sombreado,    // solid shaded
    LinhaOculta,  // wireframe linhas ocultas
    Arame,        // wireframe
}
