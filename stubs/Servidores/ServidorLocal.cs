// Stand-in: a base for the local stand-ins of the servers NordaVex talks to (the language model, the
// licence server, the support-report receiver). Each listens over plain HTTP on 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NordaVex.Stubs.Servidores;

public abstract class ServidorLocal : IDisposable
{
    private readonly HttpListener _ouvinte = new();

    /// <summary>A raiz do servidor, com a barra no fim: http://127.0.0.1:porta/.</summary>
    public string Raiz { get; }

    /// <summary>Porta 0 escolhe uma livre.</summary>
    protected ServidorLocal(int porta)
    {
        if (porta == 0)
        {
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
        }
        Raiz = $"http://127.0.0.1:{porta}/";
        _ouvinte.Prefixes.Add(Raiz);
        _ouvinte.Start();
        _ = Task.Run(Ouvir);
    }

    private async Task Ouvir()
    {
        while (_ouvinte.IsListening)
        {
            HttpListenerContext c;
            try { c = await _ouvinte.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Atender(c));
        }
    }

    private void Atender(HttpListenerContext c)
    {
        try
        {
            using var leitor = new StreamReader(c.Request.InputStream, Encoding.UTF8);
            var (status, json) = Responder(c.Request, leitor.ReadToEnd());
            var bytes = Encoding.UTF8.GetBytes(json);
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(bytes);
            c.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or IOException) { }
    }

    /// <summary>O código HTTP e o corpo JSON da resposta ao pedido.</summary>
    protected abstract (int status, string json) Responder(HttpListenerRequest pedido, string corpo);

    public void Dispose() => _ouvinte.Close();
}
