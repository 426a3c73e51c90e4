/*
 * Sends a package of compositions to the management system in two calls to
 * SiteDaFlex.EnviarPacoteAsync: a preview call with the third argument false, then a write call
 * with it true. The reply from the first call is tallied per composition and per input, and the
 * user is asked to confirm before the second call. The wait cursor is set around each call and
 * cleared in a finally block. The rest of the file holds plain data types: text fields tied to
 * entities, associative arrays, named groups, a per-session container for them, and view models
 * for chat bubbles and components.
 */
using NordaVex.App.Dialogs;
using NordaVex.App.Interop;
using NordaVex.Core.Building;
using NordaVex.Core.Model;
using NordaVex.Core.Quantities;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NordaVex.App
{
    public partial class MainWindow : Window
    {
        /// Manda o pacote de composições ao sistema de gestão: primeiro uma prévia, e só grava
        /// depois de o usuário confirmar (perguntando antes se substitui as que mudaram).
        private async Task EnviarPacoteAoSistemaAsync(PacoteDeComposicoes pacote)
        {
            RespostaDoSite previa;
            // Clearing the cursor in finally means a call that throws still gives the normal
            // cursor back.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                previa = await SiteDaFlex.EnviarPacoteAsync(_config.UrlDoSistema, pacote, false, null, null);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // On a refused preview, the method returns before previa.Json is read.
            if (!previa.Ok)
            {
                Dialogos.Alertar(this, "O sistema não aceitou o pacote:\n\n" + previa.Erro, "Sistema de gestão");
                return;
            }

            List<string> mudaram = new List<string>();
            int novas = 0;
            int iguais = 0;
            int comErro = 0;
            int insumosNovos = 0;
            StringBuilder detalhes = new StringBuilder();
            // The using block disposes the JSON document once counting ends. GetProperty throws if
            // "composicoes", "insumos", "acao" or "id" is absent from the reply.
            using (previa.Json)
            {
                foreach (JsonElement item in previa.Json.RootElement.GetProperty("composicoes").EnumerateArray())
                {
                    string acao = item.GetProperty("acao").GetString() ?? "";
                    string id = item.GetProperty("id").GetString() ?? "";
                    switch (acao)
                    {
                        case "nova":
                            novas++;
                            break;
                        case "igual":
                            iguais++;
                            break;
                        case "mudou":
                            mudaram.Add(id);
                            detalhes.AppendLine($"  • {id}: mudou");
                            break;
                        // Any action other than the three known ones counts as an error, including
                        // an empty one from a null "acao". Its text is read from "erro".
                        default:
                            comErro++;
                            detalhes.AppendLine($"  • {id}: {item.GetProperty("erro").GetString()}");
                            break;
                    }
                }

                foreach (JsonElement insumo in previa.Json.RootElement.GetProperty("insumos").EnumerateArray())
                {
                    if (insumo.GetProperty("acao").GetString() == "novo")
                    {
                        insumosNovos++;
                    }
                }
            }

            string resumo = $"{novas} nova(s), {mudaram.Count} mudaram, {iguais} iguais, {comErro} com erro.\n{insumosNovos} insumo(s) novo(s) ganham código na biblioteca de lá.\n\n{detalhes}";
            // Example: 0 new, 0 changed, 3 equal and 2 with errors means nothing is written, and
            // the user only sees the summary. Errors alone never lead to a write.
            if (novas == 0 && mudaram.Count == 0)
            {
                Dialogos.Avisar(this, "Nada a importar: o sistema já tem estas composições.\n\n" + resumo, "Sistema de gestão");
                return;
            }

            if (!Dialogos.Confirmar(this, "Prévia da importação:\n\n" + resumo + "\nGravar no sistema?", "Sistema de gestão", "Sim", "Não", false))
            {
                return;
            }

            // The && short-circuits, so the replace question only appears when something changed.
            // If the user answers no, substituir is false and the changed ids are not sent.
            bool substituir = mudaram.Count > 0 && Dialogos.Confirmar(this, $"{mudaram.Count} composição(ões) já existem lá com outro conteúdo. Substituir? (A versão antiga vai para a Lixeira.)", "Sistema de gestão", "Sim", "Não", true);

            RespostaDoSite gravacao;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The changed ids go out only when replacing was accepted. Otherwise null is
                // passed in that position.
                gravacao = await SiteDaFlex.EnviarPacoteAsync(_config.UrlDoSistema, pacote, true, substituir ? mudaram : null, null);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            if (!gravacao.Ok)
            {
                Dialogos.Alertar(this, "A gravação falhou:\n\n" + gravacao.Erro, "Sistema de gestão");
                return;
            }

            using (gravacao.Json)
            {
                // The final counts come from the write reply: "feitas.novas", "feitas.atualizadas"
                // and "insumos_criados". The same message is both logged through Registrar and
                // shown to the user.
                JsonElement feitas = gravacao.Json.RootElement.GetProperty("feitas");
                string mensagem = $"{feitas.GetProperty("novas").GetInt32()} nova(s) e {feitas.GetProperty("atualizadas").GetInt32()} substituída(s) no sistema; {gravacao.Json.RootElement.GetProperty("insumos_criados").GetInt32()} insumo(s) criado(s).";
                Registrar(mensagem);
                Dialogos.Avisar(this, mensagem, "Sistema de gestão");
            }
        }

        internal enum VistaDoProjeto
        {
            Planta,
            TresD,
            Folhas
        }
    }

    /// Um texto que se arruma sozinho: o TextEntity, o tipo de campo dele e a entidade de que o
    /// valor sai.
    public sealed class CampoDeTexto
    {
        /// <summary>
        /// Texto has a setter, unlike the init-only members, so the TextEntity can be swapped after
        /// the field is created.
        /// </summary>
        public required TextEntity Texto { get; set; }

        public required TipoDeCampo Tipo { get; init; }

        /// <summary>
        /// Alvo may be null, so the field can exist without a source entity.
        /// </summary>
        public Entity? Alvo { get; init; }
    }

    /// Uma matriz do comando MATRIZ que guarda o vínculo com a origem e as cópias criadas.
    public sealed class MatrizAssociativa
    {
        public required List<Entity> Fonte { get; init; }

        public int Linhas { get; set; }

        public int Colunas { get; set; }

        public double Dx { get; set; }

        public double Dy { get; set; }

        /// <summary>
        /// Copias starts as an empty list and can be replaced as a whole.
        /// </summary>
        public List<Entity> Copias { get; set; } = [];
    }

    /// Um grupo nomeado do comando GRUPO.
    public sealed class GrupoDeObjetos
    {
        public required string Nome { get; init; }

        public required List<Entity> Membros { get; init; }
    }

    /// Os vínculos do desenho aberto: campos de texto, matrizes associativas e grupos.
    public sealed class VinculosDaSessao
    {
        /// <summary>
        /// The three lists are getter-only and start empty. Their contents can change, but each
        /// list instance stays the same for the session.
        /// </summary>
        public List<CampoDeTexto> Campos { get; } = [];

        public List<MatrizAssociativa> Matrizes { get; } = [];

        public List<GrupoDeObjetos> Grupos { get; } = [];
    }

    /// Uma fala: o autor, o texto e o fundo da bolha.
    public sealed class FalaVm
    {
        public required string Autor { get; init; }

        public required string Texto { get; init; }

        public required Brush Fundo { get; init; }

        /// <summary>
        /// Fonte is optional and stays null when no font is given.
        /// </summary>
        public FontFamily? Fonte { get; init; }
    }

    /// Um tipo de BuildingElement e as composições vigentes dele.
    public sealed class ComponenteVm
    {
        public required ElementType Tipo { get; init; }

        public required string Nome { get; init; }

        public required string Medidas { get; init; }

        public required string Composicoes { get; init; }

        /// <summary>
        /// Miniatura is optional, so a component may have no thumbnail.
        /// </summary>
        public ImageSource? Miniatura { get; init; }
    }
}
