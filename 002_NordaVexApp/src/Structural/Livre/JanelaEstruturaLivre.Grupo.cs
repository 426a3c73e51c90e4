/*
 * Edits which steel profile types a bar group may use, and links the two profile combo boxes.
 * AlternarTipoDoGrupo turns a checkbox into the group's new type flags and sends them through
 * MudarModelo, but refuses to leave the set empty. In EscolhaDePerfil, a change in the type box
 * refills the profile box through PreencherPerfis. Picking a profile then calls the aplicar
 * callback with the name, or null for automatic, and whether the type is round bar. The _montando
 * flag mutes the profile handler while the list is being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using NordaVex.Structural.Livre;
using NordaVex.Structural.Sections;

namespace NordaVex.App.Structural.Livre;

public partial class JanelaEstruturaLivre
{
    // ------------------------------------------------------------------ grupos e perfis

    private static Func<int, double> ComprimentoDe(ModeloLivre m) => i => m.Comprimento(i);

    /// <summary>
    /// Matches the bar's effective group name to the group name, ignoring letter case.
    /// </summary>
    private static Func<int, bool> NoGrupo(ModeloLivre m, GrupoLivre g) =>
        i => string.Equals(ModeloLivre.GrupoEfetivo(m.Barras[i]), g.Nome, StringComparison.OrdinalIgnoreCase);

    /// <summary>Marca ou desmarca um tipo de perfil do grupo; o grupo não fica sem nenhum.</summary>
    private void AlternarTipoDoGrupo(CheckBox caixa, TiposDePerfil tipo, GrupoLivre g, List<int> barras)
    {
        // Checking adds the flag with OR and unchecking clears it with AND NOT, so unchecking the
        // only marked type gives 0.
        var novos = caixa.IsChecked == true ? g.Tipos | tipo : g.Tipos & ~tipo;
        // The box is checked again so it still matches the unchanged group flags.
        if (novos == 0)
        {
            caixa.IsChecked = true;
            StatusText.Text = "Marque pelo menos um tipo de perfil para o grupo.";
            return;
        }
        // The group is taken from the first marked bar, so barras must hold at least one index.
        MudarModelo(x => x.ComGrupo(x.GrupoDa(x.Barras[barras[0]]) with { Tipos = novos }));
    }

    /// <summary>As duas caixas do perfil: o tipo enche a lista de perfis, o perfil escolhido é aplicado.</summary>
    private sealed class EscolhaDePerfil(JanelaEstruturaLivre janela, ComboBox caixaDoTipo, ComboBox caixaDoPerfil,
        string textoDoAutomatico, SteelProfile? fixo, bool redondaAtual, TiposDePerfil tipoAtual,
        Action<string?, bool> aplicar)
    {
        /// <summary>
        /// Set while OnTipoMudou rebuilds the list, so the SelectionChanged events raised by Clear
        /// and SelectedItem don't apply a profile.
        /// </summary>
        private bool _montando;

        public void PreencherPerfis(TiposDePerfil tipo)
        {
            caixaDoPerfil.Items.Clear();
            if (tipo == 0)
            {
                // This item has no Tag, so OnPerfilMudou ignores it.
                caixaDoPerfil.Items.Add(new ComboBoxItem { Content = textoDoAutomatico });
                caixaDoPerfil.SelectedIndex = 0;
                caixaDoPerfil.IsEnabled = false;
                return;
            }
            caixaDoPerfil.IsEnabled = true;
            var redonda = tipo == TiposDePerfil.BarraRedonda;
            IEnumerable<SteelProfile> perfis = redonda
                ? SteelProfile.BitolasDeBarraRedonda.Select(d => SteelProfile.BarraRedonda(d))
                : JanelaEstrutural.PerfisDoTipo(tipo);
            if (redonda)
                caixaDoPerfil.Items.Add(new ComboBoxItem { Content = "Automático (a menor bitola que passa)", Tag = "" });
            string? serieAnterior = null;
            foreach (var perfil in perfis)
            {
                var serie = JanelaEstrutural.SerieDe(perfil.Nome);
                // Separators split the series, except in the round-bar list.
                if (serieAnterior is not null && serie != serieAnterior && !redonda)
                    caixaDoPerfil.Items.Add(new Separator());
                serieAnterior = serie;
                caixaDoPerfil.Items.Add(new ComboBoxItem
                {
                    Content = $"{perfil.Nome}   —   {perfil.MassaPorMetro:0.00} kg/m",
                    Tag = perfil.Nome,
                });
            }
            // Selects the fixed profile by name, or the empty-tag automatic item when the current
            // choice is an automatic round bar.
            var escolhido = caixaDoPerfil.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(x => (string?)x.Tag == (fixo?.Nome ?? (redonda && redondaAtual ? "" : null)));
            if (escolhido is not null) caixaDoPerfil.SelectedItem = escolhido;
        }

        public bool EhDoTipoAtual(ComboBoxItem item) => (TiposDePerfil)item.Tag == tipoAtual;

        public void OnTipoMudou(object sender, SelectionChangedEventArgs e)
        {
            if (caixaDoTipo.SelectedItem is not ComboBoxItem { Tag: TiposDePerfil tipo }) return;
            _montando = true;
            PreencherPerfis(tipo);
            _montando = false;
            // Type 0 applies automatic at once; other types open the list so a profile can be
            // picked, except under test.
            if (tipo == 0)
            {
                aplicar(null, false);
                return;
            }
            if (!janela.RodandoEmTeste) caixaDoPerfil.IsDropDownOpen = true;
        }

        public void OnPerfilMudou(object sender, SelectionChangedEventArgs e)
        {
            // Skips rebuilds and items without a string Tag, such as separators and the automatic
            // item for type 0.
            if (_montando || caixaDoPerfil.SelectedItem is not ComboBoxItem { Tag: string nome }) return;
            var redonda = caixaDoTipo.SelectedItem is ComboBoxItem { Tag: TiposDePerfil tipo }
                && tipo == TiposDePerfil.BarraRedonda;
            aplicar(nome.Length == 0 ? null : nome, redonda);
        }
    }
}
