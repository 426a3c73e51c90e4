namespace NordaVex.Core.Building
{
    /// <summary>As disciplinas do projeto: <see cref="Arquitetura"/> e <see cref="Estrutura"/> são
    /// a <i>construção</i> (arquiteto e engenheiro); as demais são as instalações.</summary>
    public enum Disciplina
    {
        /// <summary>Arquitetura: paredes, esquadrias, pisos, forros, ambientes.</summary>
        Arquitetura,
        /// <summary>Estrutura: pilares, vigas, lajes, fundações.</summary>
        Estrutura,
        /// <summary>Elétrica: tomadas, interruptores, quadros, perfilados.</summary>
        Eletrica,
        /// <summary>Iluminação: luminárias, sancas, perfis de embutir e spot.</summary>
        Iluminacao,
        /// <summary>Hidrossanitário: louças, caixas, ramais.</summary>
        Hidrossanitario,
        /// <summary>Ar-condicionado: equipamentos, fan coils, evaporadoras, drenos.</summary>
        Climatizacao,
        /// <summary>Gás: pontos de gás e rede de gás natural ou GLP.</summary>
        Gas,
        /// <summary>Rede e lógica: tomadas e rede de dados.</summary>
        Rede,
        /// <summary>Automação: painéis, sensores, motores, acessos.</summary>
        Automacao,
        /// <summary>Compatibilização: a junção de todos os contribuintes, em leitura.</summary>
        Compatibilizacao,
    }

    /// <summary>
    /// Every enum value has a label; the fallback only covers values cast from integers outside the
    /// enum.
    /// </summary>
    public static class Disciplinas
    {
        /// <summary>Quem projeta, em português — para painéis e mensagens.</summary>
        public static string Nome(Disciplina d) => d switch
        {
            Disciplina.Arquitetura => "Arquitetura",
            Disciplina.Estrutura => "Estrutura",
            Disciplina.Eletrica => "Elétrica",
            Disciplina.Iluminacao => "Iluminação",
            Disciplina.Hidrossanitario => "Hidrossanitário",
            Disciplina.Climatizacao => "Ar-condicionado",
            Disciplina.Gas => "Gás",
            Disciplina.Rede => "Rede e lógica",
            Disciplina.Automacao => "Automação",
            Disciplina.Compatibilizacao => "Compatibilização",
            _ => d.ToString(),
        };

        /// <summary>
        /// A disciplina de um elemento, pelo tipo dele: a construção pela espécie; pontos e redes
        /// pela camada do tipo, elétrica quando a camada não é de outra instalação.
        /// </summary>
        public static Disciplina DoTipo(ElementType t) => t.Especie switch
        {
            ElementKind.Parede or ElementKind.Esquadria or ElementKind.Piso or ElementKind.Cobertura
                or ElementKind.Forro or ElementKind.Escada or ElementKind.Rampa or ElementKind.Mobiliario
                or ElementKind.Terreno or ElementKind.Ambiente => Disciplina.Arquitetura,
            ElementKind.Pilar or ElementKind.Viga or ElementKind.Laje or ElementKind.Fundacao
                or ElementKind.Tesoura or ElementKind.Terca or ElementKind.Estaca => Disciplina.Estrutura,
            ElementKind.Ponto or ElementKind.Rede => t.Camada switch
            {
                "FLEX-GAS" => Disciplina.Gas,
                "FLEX-CLIMATIZACAO" => Disciplina.Climatizacao,
                "FLEX-HIDRAULICA" => Disciplina.Hidrossanitario,
                "FLEX-REDE" => Disciplina.Rede,
                "FLEX-AUTOMACAO" => Disciplina.Automacao,
                _ => Disciplina.Eletrica,
            },
            _ => Disciplina.Arquitetura,
        };

        /// <summary>Editável na disciplina ativa: quem projeta altera o que é dele, e a construção
        /// é editável por qualquer das suas duas disciplinas; sem disciplina ativa, edita-se
        /// tudo.</summary>
        public static bool Editavel(Disciplina doElemento, Disciplina? ativa)
            => ativa is not { } a || doElemento == a
                || doElemento.EhConstrucao() && a.EhConstrucao();

        /// <summary>A construção: arquitetura ou estrutura.</summary>
        public static bool EhConstrucao(this Disciplina d)
            => d == Disciplina.Arquitetura || d == Disciplina.Estrutura;
    }
}
