/*
 * Loads the sample plugin assembly ContarObjetos.dll from the test output folder by reflection and
 * lets it register against a stub host. The command it registered is then run against a stub
 * context holding three objects. The host only stores commands and log lines, and the context only
 * collects messages, so the test reads the plugin's output from the context's message list.
 */
using System.Reflection;
using NordaVex.Plugins;
using Xunit;

namespace NordaVex.Tests.Plugins;

public class ExemploDePluginTests
{
    private sealed class Hospedeiro : IFlexHost
    {
        public Dictionary<string, Action<IFlexContexto>> Comandos { get; } = new();
        public List<string> Mensagens { get; } = new();
        public string VersaoDoNordaVex => "0.8.0";
        public string PastaDeDados => Path.GetTempPath();
        /// <summary>
        /// TryAdd leaves an existing command in place and returns false when a name repeats.
        /// </summary>
        public bool RegistrarComando(string nome, string descricao, Action<IFlexContexto> acao) => Comandos.TryAdd(nome, acao);
        public void Registrar(string mensagem) => Mensagens.Add(mensagem);
    }

    /// <summary>
    /// Executar does nothing here. Registrar and Avisar append to the same list, so the assertion
    /// sees every message in the order it was written.
    /// </summary>
    private sealed class Contexto(IReadOnlyList<FlexObjeto> objetos) : IFlexContexto
    {
        public List<string> Mensagens { get; } = new();
        public string NomeDoDesenho => "planta.dwg";
        public string UnidadeDoDesenho => "cm";
        public IReadOnlyList<string> Camadas => ["0"];
        public IReadOnlyList<FlexObjeto> Selecionados => [];
        public IReadOnlyList<FlexObjeto> Objetos => objetos;
        public void Executar(string linha) { }
        public void Executar(IEnumerable<string> linhas) { }
        public void Registrar(string mensagem) => Mensagens.Add(mensagem);
        public void Avisar(string mensagem) => Mensagens.Add(mensagem);
    }

    /// <summary>Como o programa carrega a DLL: cada IFlexPlugin concreto, criado sem argumentos.</summary>
    private static List<IFlexPlugin> Carregar() =>
        Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ContarObjetos.dll")).GetTypes()
            .Where(t => typeof(IFlexPlugin).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })
            .Select(t => (IFlexPlugin)Activator.CreateInstance(t)!).ToList();

    [Fact]
    public void O_exemplo_carrega_registra_o_comando_e_o_comando_conta_os_objetos()
    {
        // The DLL must contain exactly one concrete plugin type.
        var plugin = Assert.Single(Carregar());
        var hospedeiro = new Hospedeiro();
        plugin.Registrar(hospedeiro);

        // Two Line objects and one Circle object, all on layer "0".
        var contexto = new Contexto([new("Line", "0", 0, 0, 1, 1), new("Line", "0", 0, 0, 2, 2), new("Circle", "0", 0, 0, 1, 1)]);
        hospedeiro.Comandos["CONTAROBJETOS"](contexto);
        // The output is the drawing name with the total of 3, followed by one indented count per
        // object type.
        Assert.Equal(["planta.dwg: 3 objeto(s).", "  Line: 2", "  Circle: 1"], contexto.Mensagens);
    }
}
