namespace NordaVex.Structural.Model;

/// <summary>Carga concentrada numa barra: P transversal no ponto que dista <see cref="Distancia"/> da ponta inicial.</summary>
public readonly record struct CargaConcentrada3D(Barra3D Barra, double Distancia, Vetor3 P, ReferenciaDaCarga3D Referencia = ReferenciaDaCarga3D.GlobalNoComprimento);
