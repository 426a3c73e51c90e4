namespace NordaVex.Structural.Building;

/// <summary>Um grupo de linear medido com e sem o contraventamento horizontal da cobertura: o aproveitamento do seu pior membro no
/// plano da cavalete e fora dele, feito com o mesmo perfil nos dois casos. A diferença mostra se os pilares travados sustentam a
/// cobertura sozinhos ou se a treliça de canto é o que carrega os membros mais longos.</summary>
/// <param name="Grupo">Rótulo do grupo, L1 o mais solicitado.</param>
/// <param name="Plano">Aproveitamento do pior membro da seção típica, no plano.</param>
/// <param name="Espaco">O mesmo membro com o perfil que ele recebeu no modelo espacial.</param>
public readonly record struct ComparacaoDoGrupo(string Grupo, double Plano, double Espaco);
