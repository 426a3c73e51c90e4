namespace NordaVex.App.Structural.Formularios;

/// <summary>Sinal de cada etapa do fluxo — vai na trilha para o usuário ver onde está e onde pode ajustar.</summary>
internal enum SinalDaEtapa { Nenhum, Ok, Aviso, Reprova, Desligada }
