namespace NordaVex.App.Structural;

/// <summary>Passos do assistente estrutural — wizard como progressive disclosure.</summary>
internal enum EtapaDoCalculo { Projeto, Geometria, Tesoura, EditarTesoura, Perfis, Cargas, Vento, PilarEFundacao, PonteRolante, Mezanino, Ligacoes, Seguranca, Resultados, Espaco, ListaDeMaterial, Custo, Fabricacao }

/// <summary>
/// Ferramentas do editor sobre o modelo treliçado: mover nós, criar nós ou barras,
/// apagar, lançar terças ou dividir barras.
/// </summary>
public enum FerramentaDoEditor { Mover, No, Barra, Apagar, Terca, Dividir }
