// Stand-in launcher: starts, on 127.0.0.1, the local stand-ins of the servers NordaVex talks to
// (the language model, the licence server, the support-report receiver) until Ctrl+C.
// Arguments: --ia PORT --licencas PORT --suporte PORT --pasta FOLDER (defaults 8701, 8702, 8703,
// ./suporte-recebido).
using NordaVex.Stubs.Servidores;

string Opcao(string nome, string padrao)
{
    var i = Array.IndexOf(args, "--" + nome);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : padrao;
}

using var modelo = new ModeloDeLinguagem(int.Parse(Opcao("ia", "8701")));
using var licencas = new ServidorDeLicencas(int.Parse(Opcao("licencas", "8702")));
using var suporte = new ReceptorDeSuporte(int.Parse(Opcao("suporte", "8703")), Path.GetFullPath(Opcao("pasta", "suporte-recebido")));

Console.WriteLine($"Modelo de linguagem:  {modelo.Endereco}  (NORDAVEX_IA)");
Console.WriteLine($"Servidor de licenças: {licencas.Endereco}  (NORDAVEX_LICENCAS; recusa todo pedido)");
Console.WriteLine($"Receptor de suporte:  {suporte.Endereco}  (NORDAVEX_SUPORTE)");
Console.WriteLine("Ctrl+C para parar.");

var fim = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; fim.TrySetResult(); };
await fim.Task;
