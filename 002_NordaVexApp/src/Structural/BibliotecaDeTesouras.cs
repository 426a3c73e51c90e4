using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NordaVex.Core.Building;

namespace NordaVex.App.Structural;

/// <summary>
/// O que <strong>o senhor desenhou</strong>: a primeira tesoura que o senhor borda no
/// Construtor de Tesouras vale dali em diante para qualquer telhado neste computador —
/// no do telheiro e no do pavilhão. Tesoura boa da oficina é <em>memória</em> do ofício
/// (duas trelas iguais manda a folha de ferragem), e a memória agora dura entre os desenhos.
///
/// O acervo é <em>do senhor</em>, não do desenho — por isso mora em AppData, ao lado dos
/// seus contornos. Nunca apaga nada nenhum sozinho: cada tesoura leva o seu nome, e o
/// mesmo nome de novo <strong>substitui</strong> (conserto ou acréscimo do modelo), com a
/// geometria passando limpa pelas mesmas portas do Construtor.
/// </summary>
public static class BibliotecaDeTesouras
{
    private const string Arquivo = "tesouras.json";
    private const int Versao = 1;

    internal static string Caminho => Path.Combine(AppSettings.Pasta, Arquivo);

    /// <summary>Tipos que podem compor o telhado — tesouras inteiras da biblioteca.</summary>
    /// <remarks>
    /// Formato <strong>próprio</strong> do acervo (campo <c>tesouras</c>), e não o de
    /// <see cref="TrussJson"/>: este leva <c>nome</c>.
    /// </remarks>
    public sealed record TesouraGuardada(string Nome, TrussGeometry Geometria);

    /// <summary>Lista o acervo. Arquivo ausente, ilegível ou sem tesouras válidas → vazio.</summary>
    public static List<TesouraGuardada> Ler() => LerOuNulo() ?? new List<TesouraGuardada>();

    /// <summary>
    /// O acervo, ou <c>null</c> quando o arquivo existe mas não pôde ser lido. As entradas
    /// puladas vão, como estavam, para <paramref name="puladas"/>.
    /// </summary>
    private static List<TesouraGuardada>? LerOuNulo(List<TesouraJsonDaBiblioteca>? puladas = null)
    {
        try
        {
            // A missing file is the normal first-run state, not an error.
            if (!File.Exists(Caminho)) return new List<TesouraGuardada>();
            var raiz = JsonSerializer.Deserialize<ArquivoJson>(File.ReadAllText(Caminho));
            if (raiz?.Tesouras == null) return new List<TesouraGuardada>();
            var lista = new List<TesouraGuardada>();
            foreach (var t in raiz.Tesouras)
            {
                // Entries without a name are skipped, since the name is the key for replace and
                // remove.
                if (string.IsNullOrWhiteSpace(t.Nome)) { puladas?.Add(t); continue; }
                var g = TrussJson.Geometria(t.Geometria);
                // Geometry that fails to convert or is empty is skipped one entry at a time, so a
                // single bad truss does not discard the rest; a rewrite keeps it in the file.
                if (g != null && !g.EhVazia) lista.Add(new TesouraGuardada(t.Nome.Trim(), g));
                else puladas?.Add(t);
            }
            return lista;
        }
        catch (Exception)
        {
            // Acervo corrompido não pode travar outro desenho: começa limpo (o arquivo
            // ruim fica lá, sem ser apagado — pode ser recuperado à mão).
            return null;
        }
    }

    /// <summary>
    /// Guarda (ou <strong>substitui</strong> pelo mesmo nome). Nome vazio ou geometria
    /// bruta (placa isolada, sem coluna e sem banzo) é recusado. <c>true</c> se gravou.
    /// </summary>
    public static bool Guardar(string nome, TrussGeometry g)
    {
        nome = nome.Trim();
        if (nome.Length == 0 || g.EhVazia) return false;

        // Guardar rereads the file before changing it, so the whole list is rewritten each time;
        // the last writer wins if two windows save at once. An unreadable file is not rewritten.
        var puladas = new List<TesouraJsonDaBiblioteca>();
        var lista = LerOuNulo(puladas);
        if (lista == null) return false;
        // Names match ignoring case in the current culture, so "Tesoura A" replaces "tesoura a"
        // rather than sitting next to it.
        lista.RemoveAll(t => string.Equals(t.Nome, nome, StringComparison.CurrentCultureIgnoreCase));
        puladas.RemoveAll(t => string.Equals(t.Nome?.Trim(), nome, StringComparison.CurrentCultureIgnoreCase));
        lista.Add(new TesouraGuardada(nome, g));
        return Gravar(lista, puladas);
    }

    /// <summary>Remove uma tesoura pelo nome (casa ignorando maiúsculas). <c>true</c> se gravou.</summary>
    public static bool Remover(string nome)
    {
        var puladas = new List<TesouraJsonDaBiblioteca>();
        var lista = LerOuNulo(puladas) ?? new List<TesouraGuardada>();
        int antes = lista.Count;
        lista.RemoveAll(t => string.Equals(t.Nome, nome.Trim(), StringComparison.CurrentCultureIgnoreCase));
        // The file is written only when something was actually removed; an unknown name returns
        // false without touching the disk.
        return lista.Count != antes && Gravar(lista, puladas);
    }

    private static bool Gravar(List<TesouraGuardada> lista, List<TesouraJsonDaBiblioteca> puladas)
    {
        try
        {
            // The folder is created first because on a fresh profile it may not exist yet, and
            // WriteAllText would then throw.
            Directory.CreateDirectory(AppSettings.Pasta);
            var raiz = new ArquivoJson
            {
                Versao   = Versao,
                Tesouras = lista.OrderBy(t => t.Nome, StringComparer.CurrentCultureIgnoreCase)
                    .Select(t => new TesouraJsonDaBiblioteca
                    {
                        Nome      = t.Nome,
                        Geometria = TrussJson.DeGeometria(t.Geometria),
                    })
                    .Concat(puladas)
                    .ToList(),
            };
            File.WriteAllText(Caminho, JsonSerializer.Serialize(raiz, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception)
        {
            // Any I/O or serialisation failure is reported as false rather than thrown, leaving
            // the caller to tell the user.
            return false;
        }
    }

    // ---- DTOs privados do arquivo tesouras.json ------------------------------
    private sealed class ArquivoJson
    {
        [JsonPropertyName("versao")]   public int Versao { get; set; }
        [JsonPropertyName("tesouras")] public List<TesouraJsonDaBiblioteca>? Tesouras { get; set; }
    }

    private sealed class TesouraJsonDaBiblioteca
    {
        [JsonPropertyName("geometria")]
        public GeometriaDaTesouraJson Geometria { get; set; } = null!;
        [JsonPropertyName("nome")]     public string Nome { get; set; } = "";
    }
}
