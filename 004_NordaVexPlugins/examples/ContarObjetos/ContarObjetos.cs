using NordaVex.Plugins;

namespace NordaVex.Exemplos;

/// <summary>
/// Plug-in de exemplo: registra o comando CONTAROBJETOS, que conta os objetos do desenho (ou os
/// selecionados) por tipo e escreve a contagem no histórico de comandos.
/// </summary>
public sealed class ContarObjetos : IFlexPlugin
{
    public string Nome => "Contar objetos";
    public string Versao => "1.0";

    public void Registrar(IFlexHost hospedeiro)
    {
        // O hospedeiro pode recusar o nome (um comando com ele já existe): confira sempre.
        if (!hospedeiro.RegistrarComando("CONTAROBJETOS", "Conta os objetos do desenho, ou os selecionados, por tipo", Contar))
            hospedeiro.Registrar("O comando CONTAROBJETOS já existe; o exemplo não o registrou.");
    }

    private static void Contar(IFlexContexto contexto)
    {
        var selecionados = contexto.Selecionados.Count > 0;
        var objetos = selecionados ? contexto.Selecionados : contexto.Objetos;
        contexto.Registrar($"{contexto.NomeDoDesenho}: {objetos.Count} objeto(s){(selecionados ? " selecionado(s)" : "")}.");
        foreach (var tipo in objetos.GroupBy(o => o.Tipo).OrderByDescending(g => g.Count()))
            contexto.Registrar($"  {tipo.Key}: {tipo.Count()}");
    }
}
