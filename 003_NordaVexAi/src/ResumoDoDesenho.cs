/*
 * Builds the Markdown summary of the open drawing that goes with each question to the AI. Montar
 * writes header lines for the file, unit, space, current layer and extent in metres. It then runs
 * the section writers in a fixed order on one shared StringBuilder, so the headings always appear
 * in that order. Lengths are converted with the unit's metres-per-unit factor, and numbers are
 * formatted in the invariant culture. The layer and block lists are capped at Maximo.
 */
using System.Globalization;
using System.Text;
using NordaVex.Core.Building;
using NordaVex.Core.Compat;
using NordaVex.Core.Model;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Ai;

/// <summary>
/// O retrato do desenho que vai junto com cada pergunta à IA. Sem isso ela adivinha. Com isso ela
/// sabe que camadas existem, o que está desenhado, que blocos estão inseridos, a unidade, a área
/// de trabalho e — se houver — o modelo de edificação, pavimento por pavimento, com as paredes e
/// as esquadrias de cada um, além da disciplina em foco.
///
/// Curto de propósito: é cabeçalho de toda mensagem, custa tokens todos os turnos. Conta, não lista.
/// </summary>
public static class ResumoDoDesenho
{
    /// <summary>
    /// This cap applies to the layer and block lists. The type list needs no cap, because Nome
    /// yields at most 15 distinct labels.
    /// </summary>
    private const int Maximo = 40; // passou disso, conta em vez de listar

    /// <summary>
    /// Only documento is required. The optional arguments each add one line, or a whole section in
    /// the case of disciplinaAtiva.
    /// </summary>
    public static string Montar(Document documento, BuildingModel? modelo, DrawingUnit unidade, string? nomeDoArquivo = null, Layer? camadaAtual = null, Disciplina? disciplinaAtiva = null)
    {
        var texto = new StringBuilder();
        var cultura = CultureInfo.InvariantCulture;

        texto.AppendLine("# O desenho aberto agora");
        texto.AppendLine();
        // Path.GetFileName drops the directory part, so only the bare file name reaches the
        // prompt. A null or blank name falls back to the placeholder.
        texto.AppendLine($"Arquivo: {(string.IsNullOrWhiteSpace(nomeDoArquivo) ? "(ainda sem nome)" : Path.GetFileName(nomeDoArquivo))}");
        // The "0.####" format keeps up to four decimals and drops trailing zeros. A factor of 0.01
        // prints as "0.01", and 1 prints as "1". The invariant culture keeps the decimal point a
        // dot on any machine locale.
        texto.AppendLine($"Unidade do desenho: {MeasurementUnits.Sigla(unidade)} (1 unidade = {MeasurementUnits.MetrosPorUnidade(unidade).ToString("0.####", cultura)} m)");
        texto.AppendLine($"Espaço atual: {(documento.NoEspacoPapel ? $"prancha {documento.ActiveLayout.Name}" : "modelo")}");
        if (camadaAtual is not null)
            texto.AppendLine($"Camada atual: {camadaAtual.Name}");

        var limites = documento.CalculateBounds();
        var porUnidade = MeasurementUnits.MetrosPorUnidade(unidade);
        // Bounds come in drawing units and are scaled to metres. For example, a width of 1200
        // units at 0.01 m per unit prints "12".
        texto.AppendLine(limites.TemConteudo
            ? $"Extensão do desenho: {(limites.Largura * porUnidade).ToString("0.##", cultura)} × {(limites.Altura * porUnidade).ToString("0.##", cultura)} m"
            : "Extensão do desenho: vazio");
        texto.AppendLine();

        Camadas(texto, documento);
        Tipos(texto, documento);
        Blocos(texto, documento);
        Modelo(texto, modelo, unidade);
        DisciplinaEmFoco(texto, modelo, unidade, disciplinaAtiva);

        return texto.ToString();
    }

    private static void DisciplinaEmFoco(StringBuilder texto, BuildingModel? modelo, DrawingUnit unidade, Disciplina? ativa)
    {
        // The section appears only when both an active discipline and a model exist. A model with
        // no elements still gets the section.
        if (ativa is null || modelo is null) return;

        texto.AppendLine("## Disciplina em foco (NordaVex Projeto)");
        texto.AppendLine();
        texto.AppendLine($"Disciplina ativa: {Disciplinas.Nome(ativa.Value)}.");
        texto.AppendLine("A faixa mostra as ferramentas dela; os elementos das outras disciplinas aparecem em cinza e não se pegam (arquitetura e estrutura são a construção e se editam entre si). Responda e proponha comandos desta disciplina; se o pedido for de outra, diga que é preciso trocar de disciplina na faixa.");

        // Elements, including openings, are grouped by the discipline of their type and ordered by
        // that key. This keeps the listing in a stable order from turn to turn.
        var porDisciplina = modelo.TodosComVaos()
            .GroupBy(e => Disciplinas.DoTipo(e.Tipo))
            .OrderBy(g => g.Key)
            .ToList();
        if (porDisciplina.Count > 0)
        {
            texto.AppendLine();
            texto.AppendLine("Elementos por disciplina:");
            foreach (var grupo in porDisciplina)
                texto.AppendLine($"- {Disciplinas.Nome(grupo.Key)}: {grupo.Count()}");
        }

        // Conflict detection runs again on every Montar call while a discipline is active.
        var conflitos = Compatibilizacao.Detectar(modelo, MeasurementUnits.MetrosPorUnidade(unidade), null);
        var abertos = conflitos.Count(c => c.Estado == EstadoDoConflito.Aberto);
        // Only open conflicts count as serious here, so the serious count can never exceed the
        // open count, and the open count can never exceed the total.
        var graves = conflitos.Count(c => c.Grave && c.Estado == EstadoDoConflito.Aberto);
        texto.AppendLine();
        texto.AppendLine($"Compatibilização: {conflitos.Count} conflito(s), {abertos} aberto(s), {graves} grave(s). O comando COMPATIBILIZAR lista, marca no desenho e deixa aceitar cada um.");
        texto.AppendLine();
    }

    private static void Camadas(StringBuilder texto, Document documento)
    {
        // Counts are keyed by layer name, ignoring case, and use only the entities in
        // ModelEntities.
        var contagem = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var entidade in documento.ModelEntities)
        {
            contagem.TryGetValue(entidade.Layer.Name, out var atual);
            contagem[entidade.Layer.Name] = atual + 1;
        }

        texto.AppendLine($"## Camadas ({documento.Layers.Count})");
        texto.AppendLine();
        // The busiest layers come first, and layers without objects sort last. With 45 layers, 40
        // are listed and one more line reads "… e mais 5". The heading always shows the full
        // count.
        foreach (var camada in documento.Layers.OrderByDescending(c => contagem.TryGetValue(c.Name, out var n) ? n : 0).Take(Maximo))
        {
            // When a layer has no entry in the dictionary, TryGetValue leaves quantos at 0.
            contagem.TryGetValue(camada.Name, out var quantos);
            var flags = new List<string>();
            if (!camada.IsVisible) flags.Add("desligada");
            if (camada.IsLocked) flags.Add("travada");
            if (!camada.IsPlottable) flags.Add("não imprime");
            texto.AppendLine($"- {camada.Name}: {quantos} objeto(s){(flags.Count > 0 ? $" [{string.Join(", ", flags)}]" : "")}");
        }
        if (documento.Layers.Count > Maximo) texto.AppendLine($"- (… e mais {documento.Layers.Count - Maximo})");
        texto.AppendLine();
    }

    private static void Tipos(StringBuilder texto, Document documento)
    {
        // Ordinal comparison is enough here, because the keys are the fixed labels returned by
        // Nome.
        var porTipo = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entidade in documento.ModelEntities)
        {
            var nome = Nome(entidade);
            porTipo.TryGetValue(nome, out var atual);
            porTipo[nome] = atual + 1;
        }

        // When there are no entities at all, this section is left out entirely.
        if (porTipo.Count == 0) return;

        texto.AppendLine("## O que há desenhado");
        texto.AppendLine();
        foreach (var (nome, quantos) in porTipo.OrderByDescending(p => p.Value))
            texto.AppendLine($"- {nome}: {quantos}");
        texto.AppendLine();
    }

    /// <summary>
    /// Maps an entity to a plural Portuguese label. Any type not listed falls into "outros", so new
    /// entity kinds are still counted.
    /// </summary>
    private static string Nome(Entity e) => e switch
    {
        LineEntity => "linhas",
        PolylineEntity => "polilinhas",
        ArcEntity => "arcos",
        CircleEntity => "círculos",
        TextEntity => "textos",
        PointEntity => "pontos",
        HatchEntity => "hachuras",
        DimensionEntity => "cotas",
        RadialDimensionEntity => "cotas de raio/diâmetro",
        AngularDimensionEntity => "cotas de ângulo",
        LeaderEntity => "chamadas",
        InsertEntity => "blocos inseridos",
        ImageEntity => "imagens/PDF de fundo",
        ViewportEntity => "janelas de vista",
        _ => "outros",
    };

    private static void Blocos(StringBuilder texto, Document documento)
    {
        var porNome = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var insercao in documento.ModelEntities.OfType<InsertEntity>())
        {
            // An insert with no block groups under "(sem nome)". Only the 40 most frequent names
            // are listed, and no remainder count is added.
            var nome = insercao.Block?.Name ?? "(sem nome)";
            porNome.TryGetValue(nome, out var atual);
            porNome[nome] = atual + 1;
        }

        if (porNome.Count == 0) return;

        texto.AppendLine("## Blocos inseridos");
        texto.AppendLine();
        foreach (var (nome, quantos) in porNome.OrderByDescending(p => p.Value).Take(Maximo))
            texto.AppendLine($"- {nome}: {quantos}");
        texto.AppendLine();
    }

    private static void Modelo(StringBuilder texto, BuildingModel? modelo, DrawingUnit unidade)
    {
        // Even with no model, a heading and a hint are written, so the AI knows that model
        // commands exist.
        if (modelo is null || modelo.Vazio)
        {
            texto.AppendLine("## Modelo de edificação");
            texto.AppendLine();
            texto.AppendLine("Não há modelo neste desenho — o que está aí são linhas comuns. Paredes, pilares e esquadrias podem ser criados com os comandos do modelo.");
            texto.AppendLine();
            return;
        }

        var cultura = CultureInfo.InvariantCulture;
        var porUnidade = MeasurementUnits.MetrosPorUnidade(unidade);

        texto.AppendLine("## Modelo de edificação");
        texto.AppendLine();

        foreach (var pavimento in modelo.Pavimentos)
        {
            // Elevation and ceiling height are printed with "m" as stored, with no unit
            // conversion. Wall lengths below are converted.
            texto.AppendLine($"### {pavimento.Nome} (cota {pavimento.CotaM.ToString("0.00", cultura)} m, pé-direito {pavimento.PeDireitoM.ToString("0.00", cultura)} m)");
            var elementos = modelo.Do(pavimento).ToList();
            if (elementos.Count == 0)
            {
                texto.AppendLine("- (vazio)");
                continue;
            }

            var paredes = elementos.OfType<WallElement>().ToList();
            if (paredes.Count > 0)
            {
                // Wall lengths are summed in drawing units and then scaled. For example, three
                // walls of 400 units at 0.01 m per unit gives "12 m".
                texto.AppendLine($"- {paredes.Count} parede(s), {(paredes.Sum(p => p.Comprimento) * porUnidade).ToString("0.##", cultura)} m no total");
                foreach (var grupo in paredes.GroupBy(p => p.Tipo.Nome))
                    texto.AppendLine($"  - {grupo.Key}: {grupo.Count()}");

                // Openings hosted in this storey's walls are grouped by type name and nested under
                // the wall counts.
                var vaos = paredes.SelectMany(p => p.Vaos).ToList();
                if (vaos.Count > 0)
                    foreach (var grupo in vaos.GroupBy(v => v.Tipo.Nome))
                        texto.AppendLine($"  - {grupo.Key}: {grupo.Count()}");
            }

            // Every element that is not a wall is grouped by its type name as a top-level item of
            // the storey.
            foreach (var grupo in elementos.Where(e => e is not WallElement).GroupBy(e => e.Tipo.Nome))
                texto.AppendLine($"- {grupo.Key}: {grupo.Count()}");
        }

        texto.AppendLine();
    }
}
