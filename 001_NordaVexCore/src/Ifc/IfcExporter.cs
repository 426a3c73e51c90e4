using System.Security.Cryptography;
using System.Text;
using NordaVex.Core.Building;
using NordaVex.Core.Geometry;
using NordaVex.Core.Geometry3;
using NordaVex.Core.Output;
using NordaVex.Core.Quantities;

namespace NordaVex.Core.Ifc;

/// <summary>
/// Exporta um projeto para IFC, escrevendo STEP à mão.
///
/// O <see cref="Geometry3.Mesh3"/> do <see cref="SolidBuilder"/> é a
/// representação de sólido, e transformá-la em faces de IFC é uma tradução
/// direta — cada face vira um IfcPolyLoop.
///
/// A geometria dos elementos sai como tesselação (faces do sólido), não como
/// IfcExtrudedAreaSolid; só os ambientes saem como extrusão do contorno.
/// </summary>
public static class IfcExporter
{
    /// <summary>
    /// Nome da desenvolvedora, gravado como organização da aplicação
    /// (IfcApplication). Se a organização informada for este mesmo nome, a
    /// entidade é reaproveitada.
    /// </summary>
    public const string Desenvolvedor = "Modelo Engenharia Ltda";

    /// <summary>
    /// Exporta o modelo como IFC. Devolve o texto e os contadores — para a
    /// janela dizer, depois de gravar, 'exportado, com N elementos e M
    /// pavimentos'. Vazio não é erro: um modelo sem volumes sai como um IFC
    /// válido e mínimo.
    /// </summary>
    public static IfcResultado Gerar(BuildingModel modelo, IfcOptions opcoes)
    {
        var passo = new IfcStep();
        var malha = SolidBuilder.Gerar(modelo, new SolidOptions { Unidade = opcoes.Unidade });
        // Faces are grouped by owning element id once, so the per-element lookup below is a
        // dictionary hit. Elements without faces are simply absent from the dictionary.
        var porElemento = malha.Faces.GroupBy(f => f.Elemento)
            .ToDictionary(g => g.Key, g => g.ToList());

        var contextoBase = Abrir(passo, opcoes.Projeto, opcoes.Autor, opcoes.Organizacao, opcoes.Versao);
        var historico = contextoBase.Historico;
        var contexto = contextoBase.Contexto;
        var eixoDoMundo = contextoBase.EixoDoMundo;
        var colocacaoDoMundo = contextoBase.ColocacaoDoMundo;
        var edificacao = contextoBase.Edificacao;

        // Um pavimento por IfcBuildingStorey, contendo os elementos dele.
        // Ambiente (IfcSpace) fica agregado ao pavimento também.
        var pavimentos = new List<string>();
        int comGeometria = 0, semGeometria = 0;

        foreach (var pavimento in modelo.Pavimentos)
        {
            // Colocação do pavimento relativa à do mundo; a cota vai como
            // Elevation do IfcBuildingStorey.
            var posicaoDoPavimento = passo.Escrever(
                "IFCLOCALPLACEMENT",
                colocacaoDoMundo,
                eixoDoMundo);

            // The GUID comes from the storey name, which the model keeps unique, so each storey
            // gets its own GUID, and renaming a storey changes it.
            var storey = passo.Escrever(
                "IFCBUILDINGSTOREY",
                IfcStep.Texto(IfcStep.GuidIfc(Estavel("pavimento:" + pavimento.Nome))),
                historico,
                IfcStep.Texto(pavimento.Nome),
                "$",
                "$",
                posicaoDoPavimento,
                "$",
                "$",
                IfcStep.Enumeracao("ELEMENT"),
                IfcStep.Real(pavimento.CotaM));
            pavimentos.Add(storey);

            var produtos = new List<string>();
            var ambientes = new List<string>();
            foreach (var el in Do(modelo, pavimento))
            {
                if (el is RoomElement ambiente)
                {
                    // Ambiente passa pelo filtro de disciplina como qualquer
                    // outro elemento.
                    if (opcoes.Disciplinas is not null
                        && !opcoes.Disciplinas.Contains(Disciplinas.DoTipo(ambiente.Tipo)))
                        continue;
                    // Room outlines are in drawing units and are scaled to metres here. Element
                    // meshes are already built in the chosen unit by SolidBuilder.
                    var espaco = Espaco(passo, ambiente, pavimento, contexto, historico, posicaoDoPavimento, eixoDoMundo, MeasurementUnits.MetrosPorUnidade(opcoes.Unidade));
                    // A room with fewer than three outline points or a non-positive area yields
                    // null and gets no property set.
                    if (espaco is not null)
                    {
                        ambientes.Add(espaco);
                        Propriedades(passo, historico, espaco, ambiente, pavimento);
                    }
                    continue;
                }

                // Furo NÃO é elemento construído e não vira IfcProduct.
                if (el.Tipo.Especie is ElementKind.FuroTelha or ElementKind.FuroBloco or ElementKind.FuroPainel or ElementKind.FuroLaje)
                    continue;

                if (opcoes.Disciplinas is not null && !opcoes.Disciplinas.Contains(Disciplinas.DoTipo(el.Tipo)))
                    continue;
                // Elemento sem geometria não estava nem nos sólidos — não tem
                // o que exportar. O contador vai junto.
                if (!porElemento.TryGetValue(el.Id, out var faces) || faces.Count == 0)
                {
                    semGeometria++;
                    continue;
                }
                var produto = Produto(passo, malha, faces, el, contexto, historico, posicaoDoPavimento, eixoDoMundo);
                produtos.Add(produto);
                comGeometria++;
                // Propriedades do elemento (tipo, camada, pavimento) e, se
                // pedido, as quantidades do levantamento.
                Propriedades(passo, historico, produto, el, pavimento);
                // Quantities come after properties, so each product gets its property set first
                // and its quantity set second.
                if (opcoes.ComQuantidades)
                    Quantidades(passo, historico, produto, modelo, el, opcoes.Unidade);
            }

            // The container relation is written only when the storey has products. An empty list
            // would give an invalid empty aggregate.
            if (produtos.Count > 0)
                passo.Escrever("IFCRELCONTAINEDINSPATIALSTRUCTURE",
                    IfcStep.Texto(IfcStep.GuidIfc(Estavel("conteudo:" + pavimento.Nome))),
                    historico,
                    IfcStep.Texto("Conteúdo do pavimento"),
                    "$",
                    IfcStep.Lista(produtos),
                    storey);

            if (ambientes.Count > 0)
                Relacionar(passo, historico, "Ambientes do pavimento " + pavimento.Nome, storey, ambientes);
        }

        // With no storeys there is no aggregation under the building, and the file keeps only
        // project, site and building.
        if (pavimentos.Count > 0)
            Relacionar(passo, historico, "Edificação", edificacao, pavimentos);

        // Counts of elements with geometry, storeys, instances written and elements skipped for
        // lacking geometry go back with the text for the caller's message.
        return new IfcResultado(passo.Montar(opcoes.Projeto + ".ifc", opcoes.Autor, opcoes.Organizacao, opcoes.Versao), comGeometria, pavimentos.Count, passo.Instancias, semGeometria);
    }

    /// <summary>
    /// Grava o IFC no caminho dado. Devolve o resultado (com os contadores)
    /// ou null se falhar.
    /// </summary>
    public static IfcResultado? Gravar(BuildingModel modelo, string caminho, IfcOptions opcoes)
    {
        // Any exception, whether from generation or from writing the file, turns into a null
        // return. The caller cannot tell which step failed.
        try
        {
            var resultado = Gerar(modelo, opcoes);
            System.IO.File.WriteAllText(caminho, resultado.Texto);
            return resultado;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Cabeçalho: responsáveis, aplicação, projeto, unidades, contexto.
    // ------------------------------------------------------------------

    public sealed record IfcAberto(
        string Historico,
        string Contexto,
        string EixoDoMundo,
        string ColocacaoDoMundo,
        string Edificacao);

    public static IfcAberto Abrir(
        IfcStep passo,
        string nomeDoProjeto,
        string autorDoArquivo,
        string organizacaoDoArquivo,
        string versao)
    {
        // IfcPersonAndOrganization exige pessoa E organização.
        var pessoa = passo.Escrever("IFCPERSON", "$", IfcStep.Texto(autorDoArquivo.Length > 0 ? autorDoArquivo : "NordaVex"), "$", "$", "$", "$", "$", "$");

        // Organização = a informada no formulário; a desenvolvedora fica na
        // IfcApplication e reaproveita a entidade quando o nome é o mesmo.
        var nomeOrg = organizacaoDoArquivo.Trim().Length > 0 ? organizacaoDoArquivo.Trim() : "Não informado";
        // The organization name falls back to a fixed label when blank or only spaces, so
        // IfcOrganization always has a name.
        var organizacao = passo.Escrever(
            "IFCORGANIZATION", "$", IfcStep.Texto(nomeOrg), "$", "$", "$");

        // Reuses the same organization entity when the file's organization equals the developer
        // name, so the file has no duplicate with identical content.
        var vendedor = nomeOrg == Desenvolvedor
            ? organizacao
            : passo.Escrever("IFCORGANIZATION", "$", IfcStep.Texto(Desenvolvedor), "$", "$", "$");
        var pessoaOrg = passo.Escrever("IFCPERSONANDORGANIZATION", pessoa, organizacao, "$");
        var aplicacao = passo.Escrever("IFCAPPLICATION", vendedor, IfcStep.Texto(versao), IfcStep.Texto("NordaVex"), IfcStep.Texto("NordaVex"));
        // The creation date is written as Unix seconds in UTC. The int cast holds until the value
        // passes int.MaxValue.
        var historico = passo.Escrever("IFCOWNERHISTORY", pessoaOrg, aplicacao, "$", IfcStep.Enumeracao("ADDED"), "$", "$", "$", IfcStep.Inteiro(Agora()));

        var origem = passo.Escrever("IFCCARTESIANPOINT", IfcStep.Lista(IfcStep.Real(0), IfcStep.Real(0), IfcStep.Real(0)));
        var z = passo.Escrever("IFCDIRECTION", IfcStep.Lista(IfcStep.Real(0), IfcStep.Real(0), IfcStep.Real(1)));
        var x = passo.Escrever("IFCDIRECTION", IfcStep.Lista(IfcStep.Real(1), IfcStep.Real(0), IfcStep.Real(0)));
        var eixoMundo = passo.Escrever("IFCAXIS2PLACEMENT3D", origem, z, x);
        // The true north direction is 2D, pointing along +Y.
        var norte = passo.Escrever("IFCDIRECTION", IfcStep.Lista(IfcStep.Real(0), IfcStep.Real(1)));

        // The 3 is the coordinate dimension and 1e-5 the precision, in the metre units assigned
        // below.
        var contexto = passo.Escrever("IFCGEOMETRICREPRESENTATIONCONTEXT", "$", IfcStep.Texto("Model"), IfcStep.Inteiro(3), IfcStep.Real(1e-5), eixoMundo, norte);

        var unidades = Unidades(passo);

        // The project GUID depends on the project name, so renaming the project changes the GUID
        // of the IfcProject.
        var projeto = passo.Escrever("IFCPROJECT", IfcStep.Texto(IfcStep.GuidIfc(Estavel("projeto:" + nomeDoProjeto))), historico, IfcStep.Texto(nomeDoProjeto), "$", "$", "$", "$", IfcStep.Lista([contexto]), unidades);

        // Local = origem do projeto. ObjectPlacement é o que liga cada produto
        // ao mundo — sem ele nenhum visualizador sabe onde o objeto está.
        var colocacaoDoMundo = passo.Escrever("IFCLOCALPLACEMENT", "$", eixoMundo);
        // The site and building GUIDs come from fixed keys, so they are the same in every export,
        // whatever the project.
        var site = passo.Escrever("IFCSITE", IfcStep.Texto(IfcStep.GuidIfc(Estavel("terreno"))), historico, IfcStep.Texto("Terreno"), "$", "$", colocacaoDoMundo, "$", "$", IfcStep.Enumeracao("ELEMENT"), "$", "$", IfcStep.Real(0), "$", "$");
        var building = passo.Escrever("IFCBUILDING", IfcStep.Texto(IfcStep.GuidIfc(Estavel("edificacao"))), historico, IfcStep.Texto(nomeDoProjeto), "$", "$", colocacaoDoMundo, "$", "$", IfcStep.Enumeracao("ELEMENT"), IfcStep.Real(0), IfcStep.Real(0), "$");

        // The aggregation GUIDs come from the relation name. Relacionar with the same name twice
        // would repeat a GUID.
        Relacionar(passo, historico, "Projeto", projeto, [site]);
        Relacionar(passo, historico, "Terreno", site, [building]);

        return new IfcAberto(historico, contexto, eixoMundo, colocacaoDoMundo, building);
    }

    // ------------------------------------------------------------------
    // Produto: o elemento, a sua forma e onde ele está.
    // ------------------------------------------------------------------

    private static string Produto(
        IfcStep passo,
        Mesh3 malha,
        List<Face3> faces,
        BuildingElement elemento,
        string contexto,
        string historico,
        string colocacaoDoPavimento,
        string eixo)
    {
        // Each product gets its own placement relative to the storey, with the world axis, so mesh
        // coordinates are taken as they stand.
        var posicao = passo.Escrever("IFCLOCALPLACEMENT", colocacaoDoPavimento, eixo);
        var forma = Forma(passo, malha, faces, contexto);
        var comuns = new[] {
            IfcStep.Texto(IfcStep.GuidIfc(elemento.Id)),
            historico,
            IfcStep.Texto(elemento.Tipo.Nome),
            elemento.Observacao.Length > 0 ? IfcStep.Texto(elemento.Observacao) : "$",
            IfcStep.Texto(elemento.Tipo.Id),
            posicao,
            forma,
            // Tag = os primeiros 8 dígitos do Id do elemento.
            IfcStep.Texto(elemento.Id.ToString("N")[..8]),
        };

        return elemento switch
        {
            WallElement => passo.Escrever("IFCWALL", [.. comuns, IfcStep.Enumeracao("SOLIDWALL")]),
            ColumnElement => passo.Escrever("IFCCOLUMN", [.. comuns, IfcStep.Enumeracao("COLUMN")]),
            BeamElement => passo.Escrever("IFCBEAM", [.. comuns, IfcStep.Enumeracao("BEAM")]),
            PileElement => passo.Escrever("IFCPILE", [.. comuns, IfcStep.Enumeracao("BORED"), IfcStep.Enumeracao("CAST_IN_PLACE")]),
            StairElement stair when stair.EhRampa
                => passo.Escrever("IFCRAMP", [.. comuns, IfcStep.Enumeracao("STRAIGHT_RUN_RAMP")]),
            StairElement
                => passo.Escrever("IFCSTAIR", [.. comuns, IfcStep.Enumeracao("STRAIGHT_RUN_STAIR")]),
            PurlinElement => passo.Escrever("IFCMEMBER", [.. comuns, IfcStep.Enumeracao("PURLIN")]),
            TrussElement => passo.Escrever("IFCMEMBER", [.. comuns, IfcStep.Enumeracao("CHORD")]),
            OpeningElement opening when opening.EhPorta
                => passo.Escrever("IFCDOOR", [.. comuns, IfcStep.Real(opening.AlturaEfetivaM(2.1)), IfcStep.Real(opening.LarguraEfetivaM), IfcStep.Enumeracao("DOOR"), IfcStep.Enumeracao("NOTDEFINED"), "$"]),
            OpeningElement opening
                => passo.Escrever("IFCWINDOW", [.. comuns, IfcStep.Real(opening.AlturaEfetivaM(1.2)), IfcStep.Real(opening.LarguraEfetivaM), IfcStep.Enumeracao("WINDOW"), IfcStep.Enumeracao("NOTDEFINED"), "$"]),
            // Área técnica vira laje, cobertura ou forro conforme a espécie.
            AreaElement area => Area(passo, comuns, area),
            // Furos nunca chegam aqui — são pulados no loop de Gerar.
            FurnitureElement movel when movel.Tipo.Id.StartsWith("LOU-", StringComparison.OrdinalIgnoreCase)
                => passo.Escrever("IFCSANITARYTERMINAL", [.. comuns, IfcStep.Enumeracao(movel.Tipo.Id.ToUpperInvariant() switch
                {
                    "LOU-VASO" => "TOILETPAN",
                    "LOU-LAV" => "WASHHANDBASIN",
                    "LOU-PIA" or "LOU-TANQUE" => "SINK",
                    "LOU-BOX" => "SHOWER",
                    _ => "NOTDEFINED",
                })]),
            FurnitureElement movel when movel.Tipo.Id.StartsWith("MOV-", StringComparison.OrdinalIgnoreCase)
                => passo.Escrever("IFCFURNITURE", [.. comuns, IfcStep.Enumeracao(movel.Tipo.Id.ToUpperInvariant() switch
                {
                    var id when id.StartsWith("MOV-CAMA") => "BED",
                    "MOV-SOFA-3" => "SOFA",
                    "MOV-MESA-6" => "TABLE",
                    _ => "NOTDEFINED",
                })]),
            _ => passo.Escrever("IFCBUILDINGELEMENTPROXY", [.. comuns, IfcStep.Enumeracao("NOTDEFINED")]),
        };
    }

    /// <summary>
    /// IfcSpace — o ambiente do projeto como espaço no IFC. O número vai no
    /// Name (ou o nome, na falta dele), o uso no ObjectType e o nome no
    /// LongName; a forma é o contorno extrudado pelo pé-direito a partir da
    /// cota do pavimento. Devolve null se o ambiente não tiver contorno
    /// válido.
    /// </summary>
    private static string? Espaco(
        IfcStep passo, RoomElement ambiente, Level pavimento,
        string contexto, string historico, string colocacaoDoPavimento, string eixo,
        double metrosPorUnidade)
    {
        if (ambiente.Contorno.Count < 3 || ambiente.Area <= 0) return null;
        // Contorno em 2D (X, Y) + cota do pavimento como base do extrude
        // (IfcArbitraryClosedProfileDef). Pé-direito = altura do pavimento.
        var pontos = ambiente.Contorno.Select(p => passo.Escrever(
            "IFCCARTESIANPOINT",
            IfcStep.Lista(IfcStep.Real(p.X * metrosPorUnidade), IfcStep.Real(p.Y * metrosPorUnidade)))).ToList();
        // The first point is appended again so the polyline closes. A three-point outline becomes
        // four points.
        pontos.Add(pontos[0]); // fecha o contorno da polyline
        var linha = passo.Escrever("IFCPOLYLINE", IfcStep.Lista(pontos));
        var perfil = passo.Escrever("IFCARBITRARYCLOSEDPROFILEDEF", IfcStep.Enumeracao("AREA"), "$", linha);
        // The extrusion starts at the storey elevation inside the solid, because the storey
        // placement itself has no height.
        var pontoExtr = passo.Escrever("IFCCARTESIANPOINT", IfcStep.Lista(IfcStep.Real(0), IfcStep.Real(0), IfcStep.Real(pavimento.CotaM)));
        var posExtr = passo.Escrever("IFCAXIS2PLACEMENT3D", pontoExtr, "$", "$");
        var dir = passo.Escrever("IFCDIRECTION", IfcStep.Lista(IfcStep.Real(0), IfcStep.Real(0), IfcStep.Real(1)));
        // The height is floored at 0.01 m, so a zero or negative ceiling height still gives a
        // valid positive extrusion depth.
        var solido = passo.Escrever("IFCEXTRUDEDAREASOLID", perfil, posExtr, dir, IfcStep.Real(Math.Max(pavimento.PeDireitoM, 0.01)));
        var representacao = passo.Escrever("IFCSHAPEREPRESENTATION", contexto, IfcStep.Texto("Body"), IfcStep.Texto("SweptSolid"), IfcStep.Lista(solido));
        var forma = passo.Escrever("IFCPRODUCTDEFINITIONSHAPE", "$", "$", IfcStep.Lista(representacao));
        var posicao = passo.Escrever("IFCLOCALPLACEMENT", colocacaoDoPavimento, eixo);
        var comuns = new[] {
            IfcStep.Texto(IfcStep.GuidIfc(ambiente.Id)),
            historico,
            IfcStep.Texto(ambiente.Numero.Length > 0 ? ambiente.Numero : (ambiente.Nome.Length > 0 ? ambiente.Nome : "Ambiente")),
            "$",
            IfcStep.Texto(ambiente.Uso.Length > 0 ? ambiente.Uso : null),
            posicao,
            forma,
            IfcStep.Texto(ambiente.Nome.Length > 0 ? ambiente.Nome : "Ambiente"),
            IfcStep.Enumeracao("ELEMENT"),
            IfcStep.Enumeracao("INTERNAL"),
            "$", // ElevationWithFlooring
        };
        return passo.Escrever("IFCSPACE", comuns);
    }

    /// <summary>
    /// Área técnica vira IfcRoof / IfcCovering / IfcSlab conforme a espécie.
    /// Cobertura = 'NOTDEFINED' (IfcRoof). Forro = 'CEILING' (IfcCovering).
    /// Fundação = 'BASESLAB' (IfcSlab). O resto = 'FLOOR' (IfcSlab).
    /// </summary>
    private static string Area(IfcStep passo, string[] comuns, AreaElement area) => area.Tipo.Especie switch
    {
        ElementKind.Cobertura => passo.Escrever("IFCROOF", [.. comuns, IfcStep.Enumeracao("NOTDEFINED")]),
        ElementKind.Forro => passo.Escrever("IFCCOVERING", [.. comuns, IfcStep.Enumeracao("CEILING")]),
        ElementKind.Fundacao => passo.Escrever("IFCSLAB", [.. comuns, IfcStep.Enumeracao("BASESLAB")]),
        _ => passo.Escrever("IFCSLAB", [.. comuns, IfcStep.Enumeracao("FLOOR")]),
    };

    /// <summary>
    /// A forma do produto: separadas as cascas (componentes conexos de faces)
    /// e dado a cada uma o BREP que o IFC pede. Se todas as cascas forem
    /// fechadas, cada uma vira um <c>IfcFacetedBrep</c>; havendo alguma
    /// aberta, todas entram como superfícies num
    /// <c>IfcShellBasedSurfaceModel</c> — uma superfície aberta não é um
    /// sólido e não pode entrar num IfcFacetedBrep.
    /// </summary>
    public static string Forma(IfcStep passo, Mesh3 malha, List<Face3> faces, string contexto)
    {
        var cascas = Separar(faces);

        var fechadas = new List<string>();
        var abertasCorpos = new List<string>();

        foreach (var casca in cascas)
        {
            // The closed flag picks IfcClosedShell or IfcOpenShell for this first write. Closed
            // shells are written again as open shells below if the product turns out mixed.
            var corpo = Casca(passo, malha, casca, Fechado(casca));
            if (Fechado(casca)) fechadas.Add(corpo);
            else abertasCorpos.Add(corpo);
        }

        string tipo;
        string itens;
        // When every shell is closed, each one gets its own IfcFacetedBrep, so a product of three
        // disjoint solids gives three Brep items.
        if (abertasCorpos.Count == 0)
        {
            tipo = "Brep";
            itens = IfcStep.Lista(fechadas.Select(c => passo.Escrever("IFCFACETEDBREP", c)).ToList());
        }
        else
        {
            // A single open shell forces the whole product into the surface model, because
            // IfcFacetedBrep accepts only closed shells.
            tipo = "SurfaceModel";
            var corpos = new List<string>();
            corpos.AddRange(abertasCorpos);
            // Closed shells are rewritten as IfcOpenShell because the surface model takes them as
            // surfaces. The closed copies already written stay in the file unreferenced.
            foreach (var casca in cascas.Where(Fechado))
                corpos.Add(Casca(passo, malha, casca, false));
            itens = IfcStep.Lista(passo.Escrever("IFCSHELLBASEDSURFACEMODEL", IfcStep.Lista(corpos)));
        }

        var representacao = passo.Escrever("IFCSHAPEREPRESENTATION", contexto, IfcStep.Texto("Body"), IfcStep.Texto(tipo), itens);
        return passo.Escrever("IFCPRODUCTDEFINITIONSHAPE", "$", "$", IfcStep.Lista(representacao));
    }

    private static string Casca(IfcStep passo, Mesh3 malha, List<Face3> faces, bool fechada)
    {
        // Cada índice de vértice da malha vira um único IfcCartesianPoint por
        // casca, compartilhado por todas as faces que o usam.
        var pontos = new Dictionary<int, string>();
        var caps = new List<string>();
        foreach (var f in faces)
        {
            var polilaco = new List<string>();
            foreach (int idx in f.Indices)
            {
                // Points are shared only within one shell. The same mesh vertex used by another
                // shell or product is written again as a new point.
                if (!pontos.TryGetValue(idx, out var escrito))
                {
                    var p = malha.Vertice(idx);
                    escrito = passo.Escrever("IFCCARTESIANPOINT", IfcStep.Lista(IfcStep.Real(p.X), IfcStep.Real(p.Y), IfcStep.Real(p.Z)));
                    pontos[idx] = escrito;
                }
                polilaco.Add(escrito);
            }
            var polilaco2 = passo.Escrever("IFCPOLYLOOP", IfcStep.Lista(polilaco));
            // ".T." keeps the loop's orientation as given, so face normals follow the vertex order
            // of the mesh.
            var fronteira = passo.Escrever("IFCFACEOUTERBOUND", polilaco2, ".T.");
            caps.Add(passo.Escrever("IFCFACE", IfcStep.Lista(fronteira)));
        }
        return passo.Escrever(fechada ? "IFCCLOSEDSHELL" : "IFCOPENSHELL", IfcStep.Lista(caps));
    }

    /// <summary>
    /// Componentes conexos de faces, por UNIÃO-BUSCA sobre os vértices
    /// compartilhados. Duas faces na mesma aresta compartilham dois vértices,
    /// então o grafo das ligações por vértice já cobre o das ligações por
    /// aresta — sem precisar indexar pares.
    /// </summary>
    private static List<List<Face3>> Separar(List<Face3> faces)
    {
        var dono = new Dictionary<int, int>();

        // Follows parent links until it reaches a vertex that is its own parent, or one never
        // registered. There is no path compression, so the walk can be as long as the chain of
        // merges, but it always ends because each merge points one root at another root.
        int Raiz(int v)
        {
            while (dono.TryGetValue(v, out var pai) && pai != v)
                v = pai;
            return v;
        }

        foreach (var f in faces)
        {
            int primeiro = f.Indices[0];
            dono.TryAdd(primeiro, primeiro);
            foreach (int v in f.Indices)
            {
                dono.TryAdd(v, v);
                // Links the root of this vertex to the root of the face's first vertex, so all
                // vertices of one face end up in one set. Faces sharing any vertex fall into the
                // same set through that shared vertex.
                dono[Raiz(v)] = Raiz(primeiro);
            }
        }

        var grupos = new Dictionary<int, List<Face3>>();
        foreach (var f in faces)
        {
            // Every vertex of a face shares one root after the loop above, so the first vertex is
            // enough to pick the face's group.
            int r = Raiz(f.Indices[0]);
            if (!grupos.TryGetValue(r, out var g)) grupos[r] = g = [];
            g.Add(f);
        }
        // Group order follows the dictionary's enumeration order, so the order of the shells in
        // the output is not tied to face order.
        return grupos.Values.ToList();
    }

    /// <summary>
    /// Casca fechada: nenhuma face de dois lados e cada aresta compartilhada
    /// por exatamente duas faces.
    /// </summary>
    private static bool Fechado(List<Face3> faces)
    {
        var arestas = new Dictionary<(int, int), int>();
        foreach (var f in faces)
        {
            // Face de dois lados é superfície, não fecha volume.
            if (f.DoisLados) return false;
            int k = f.Indices.Length;
            for (int i = 0; i < k; i++)
            {
                // The modulo closes the loop: for a quad with indices 4,7,9,2 the edges are 4-7,
                // 7-9, 9-2 and 2-4.
                int a = f.Indices[i], b = f.Indices[(i + 1) % k];
                // The pair is stored smallest first so an edge walked 9→2 by one face and 2→9 by
                // its neighbour counts as the same edge.
                var chave = a < b ? (a, b) : (b, a);
                arestas[chave] = arestas.GetValueOrDefault(chave) + 1;
            }
        }
        // A face list with no edges is not treated as closed. Any edge used once (a border) or
        // three or more times (a fin) makes the shell open.
        return arestas.Count > 0 && arestas.Values.All(n => n == 2);
    }

    // ------------------------------------------------------------------
    // Propriedades: o que o projeto já sabe, sem inventar nada.
    // ------------------------------------------------------------------

    private static void Propriedades(IfcStep passo, string historico, string produto, BuildingElement elemento, Level pavimento)
    {
        var itens = new List<string>
        {
            Propriedade(passo, "Tipo", elemento.Tipo.Nome),
            Propriedade(passo, "TipoId", elemento.Tipo.Id),
            Propriedade(passo, "Especie", elemento.Tipo.Especie.ToString()),
            Propriedade(passo, "Pavimento", pavimento.Nome),
            Propriedade(passo, "Camada", elemento.Tipo.Camada),
        };
        foreach (var camada in elemento.Tipo.Camadas)
            itens.Add(Propriedade(passo, "Composicao_" + camada.ComposicaoId, camada.Descricao + " (" + camada.Unidade + ")"));

        // The property set and relation GUIDs are keyed by element id with distinct prefixes, so
        // they stay stable across exports and never collide with each other.
        var pset = passo.Escrever("IFCPROPERTYSET", IfcStep.Texto(IfcStep.GuidIfc(Estavel("pset:" + elemento.Id))), historico, IfcStep.Texto("Pset_FlexElemento"), "$", IfcStep.Lista(itens));
        passo.Escrever("IFCRELDEFINESBYPROPERTIES", IfcStep.Texto(IfcStep.GuidIfc(Estavel("relpset:" + elemento.Id))), historico, "$", "$", IfcStep.Lista([produto]), pset);
    }

    public static string Propriedade(IfcStep passo, string nome, string valor)
        => passo.Escrever("IFCPROPERTYSINGLEVALUE", IfcStep.Texto(nome), "$", "IFCLABEL(" + IfcStep.Texto(valor) + ")", "$");

    /// <summary>
    /// As quantidades do levantamento do elemento, cada uma como comprimento,
    /// área, volume ou contagem conforme a unidade. Sem quantidade nenhuma,
    /// não sai conjunto.
    /// </summary>
    private static void Quantidades(IfcStep passo, string historico, string produto, BuildingModel modelo, BuildingElement elemento, DrawingUnit unidade)
    {
        var itens = NordaVex.Core.Building.ModelTakeoff.LevantarElemento(modelo, elemento, unidade, false);
        // An element with no takeoff items gets no IfcElementQuantity and no relation.
        if (itens.Count == 0) return;

        var propriedades = new List<string>();
        foreach (var item in itens)
        {
            var nome = IfcStep.Texto(item.ComposicaoId);
            var descricao = IfcStep.Texto(item.Descricao);
            var valor = IfcStep.Real(item.Quantidade);
            propriedades.Add(item.Unidade switch
            {
                QuantityUnit.Metro => passo.Escrever("IFCQUANTITYLENGTH", nome, descricao, "$", valor, "$"),
                QuantityUnit.MetroQuadrado => passo.Escrever("IFCQUANTITYAREA", nome, descricao, "$", valor, "$"),
                QuantityUnit.MetroCubico => passo.Escrever("IFCQUANTITYVOLUME", nome, descricao, "$", valor, "$"),
                _ => passo.Escrever("IFCQUANTITYCOUNT", nome, descricao, "$", valor, "$"),
            });
        }

        var qto = passo.Escrever("IFCELEMENTQUANTITY", IfcStep.Texto(IfcStep.GuidIfc(Estavel("qto:" + elemento.Id))), historico, IfcStep.Texto("Qto_FlexOrcamento"), "$", IfcStep.Texto("NordaVex"), IfcStep.Lista(propriedades));
        passo.Escrever("IFCRELDEFINESBYPROPERTIES", IfcStep.Texto(IfcStep.GuidIfc(Estavel("relqto:" + elemento.Id))), historico, "$", "$", IfcStep.Lista([produto]), qto);
    }

    // ------------------------------------------------------------------

    /// <summary>Unidades SI do arquivo: metro, metro quadrado, metro cúbico e radiano.</summary>
    private static string Unidades(IfcStep passo)
    {
        var comprimento = passo.Escrever("IFCSIUNIT", "*", IfcStep.Enumeracao("LENGTHUNIT"), "$", IfcStep.Enumeracao("METRE"));
        var area = passo.Escrever("IFCSIUNIT", "*", IfcStep.Enumeracao("AREAUNIT"), "$", IfcStep.Enumeracao("SQUARE_METRE"));
        var volume = passo.Escrever("IFCSIUNIT", "*", IfcStep.Enumeracao("VOLUMEUNIT"), "$", IfcStep.Enumeracao("CUBIC_METRE"));
        var angulo = passo.Escrever("IFCSIUNIT", "*", IfcStep.Enumeracao("PLANEANGLEUNIT"), "$", IfcStep.Enumeracao("RADIAN"));
        // All four units are SI with no prefix, so lengths, areas and volumes in the file are read
        // as metres, m² and m³.
        return passo.Escrever("IFCUNITASSIGNMENT", IfcStep.Lista(comprimento, area, volume, angulo));
    }

    /// <summary>
    /// IfcRelAggregates — um pavimento é parte do edifício, um conjunto é
    /// parte dele. Sem esta relação o visualizador acha que são coisas
    /// vizinhas, não partes de um todo.
    /// </summary>
    public static void Relacionar(IfcStep passo, string historico, string nome, string pai, IReadOnlyList<string> filhos)
        => passo.Escrever("IFCRELAGGREGATES", IfcStep.Texto(IfcStep.GuidIfc(Estavel("agrega:" + nome))), historico, IfcStep.Texto(nome), "$", pai, IfcStep.Lista(filhos));

    private static IEnumerable<BuildingElement> Do(BuildingModel modelo, Level pavimento)
    {
        // Openings hosted in a wall are yielded right after their wall, so they pass through the
        // same filters and are placed on the wall's storey.
        foreach (var e in modelo.Do(pavimento))
        {
            yield return e;
            if (e is WallElement wall)
                foreach (var vao in wall.Vaos)
                    yield return vao;
        }
    }

    /// <summary>Guid determinístico: o mesmo projeto exportado duas vezes
    /// produz os mesmos identificadores.</summary>
    public static Guid Estavel(string chave)
        => new(MD5.HashData(Encoding.UTF8.GetBytes(chave)));

    private static int Agora() => (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
