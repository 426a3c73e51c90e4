using System;

namespace NordaVex.App.Structural.Livre;

/// <summary>Etapas do fluxo livre, mesmo vocabulário do fluxo treliça: trilha, revisão, agrupamento.</summary>
internal enum EtapaLivre
{
    /// <summary>
    /// The order of these steps follows the flow from start to fabrication.
    /// </summary>
    Inicio, Projeto, ModelosProntos, Assistente, Importar, Modelo, Perfis, Cargas, Resultados,
    Revisar, LigacoesEFundacao, ListaDeMaterial, Fabricacao,
}

/// <summary>
/// These tools are separate values, not flags, so exactly one is active at a time.
/// </summary>
public enum FerramentaLivre { Escolher, Barra, No, Apoio, Dividir, Apagar, Mover, Copiar, GerarNos, Inserir, Estender, LigarNos, Trelica, Medir }

/// <summary>Modo de vista do modelo livre: 3D ou um dos planos.</summary>
public enum ModoDaVista { TresD, Planta, Frente, Lateral, Plano }

/// <summary>Modo de tinta do desenho — o que o pintor repinta com as cores dos resultados do modelo.</summary>
public enum ResultadoNoDesenho { Nenhum, Aproveitamento, Deformada, Normal, Cortante, MomentoForte, MomentoFraco, Reacoes }

/// <summary>Engates do modo livre — quais valem.</summary>
[Flags] public enum EngatesLivres { Nenhum = 0, No = 1, Origem = 2, Cruzamento = 4, Alinhamento = 8, Perpendicular = 16, Eixos = 32, Prolongamento = 64, Meio = 128, Tercos = 256, NaBarra = 512, Todos = No | Alinhamento | Meio | Tercos | Perpendicular | Prolongamento | Cruzamento | Eixos | Origem | NaBarra }
