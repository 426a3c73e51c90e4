/*
 * Declares the contract between a plugin and its host: a plugin's Registrar receives an IFlexHost
 * and uses it to register named commands, and each command's action is given an IFlexContexto for
 * reading drawing data and executing command lines.
 */
using System;
using System.Collections.Generic;

namespace NordaVex.Plugins;

public interface IFlexContexto
{
    string NomeDoDesenho { get; }
    string UnidadeDoDesenho { get; }
    IReadOnlyList<string> Camadas { get; }
    IReadOnlyList<FlexObjeto> Selecionados { get; }
    IReadOnlyList<FlexObjeto> Objetos { get; }
    void Executar(string linha);
    void Executar(IEnumerable<string> linhas);
    void Registrar(string mensagem);
    void Avisar(string mensagem);
}

/// <summary>
/// An object is described by type, layer, and a box given by its minimum and maximum X and Y; Texto
/// is null unless supplied.
/// </summary>
public sealed record FlexObjeto(
    string Tipo, string Camada, double MinX, double MinY, double MaxX, double MaxY, string? Texto = null);

public interface IFlexHost
{
    string VersaoDoNordaVex { get; }
    string PastaDeDados { get; }
    bool RegistrarComando(string nome, string descricao, Action<IFlexContexto> acao);
    void Registrar(string mensagem);
}

public interface IFlexPlugin
{
    string Nome { get; }
    string Versao { get; }
    void Registrar(IFlexHost hospedeiro);
}
