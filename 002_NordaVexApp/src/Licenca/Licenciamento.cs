/*
 * Works out what this copy of the program may do, using a signed license file, a local state file
 * protected for the current user, and an older trial check. It also talks to a licensing server to
 * activate, start a trial, renew, release the computer or open the customer page. Licenciamento
 * keeps the current rights in a static field, and every path that changes them (Carregar,
 * Reavaliar, Instalar, Remover) goes through Trocar, which raises Mudou only on a real change.
 * Each server reply that carries a license goes to Instalar, which evaluates it before anything is
 * saved. Relogio, Maquina, Chaves and the HTTP handler hook can be replaced so tests control the
 * clock, machine identity, keys and network.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NordaVex.Core.Licenca;

namespace NordaVex.App.Licenca
{
    internal static class Licenciamento
    {
        public static string CaminhoDaLicenca =>
            Path.Combine(AppSettings.Pasta, "licenca.flexlic");

        private static string CaminhoDoEstado =>
            Path.Combine(AppSettings.Pasta, "licenca.estado");

        public static Version VersaoDoPrograma
        {
            get
            {
                var v = typeof(Licenciamento).Assembly.GetName().Version;
                return v is null ? new Version(0, 0, 0) : new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        /// <summary>
        /// Holds viewer rights until Carregar or another evaluation replaces them.
        /// </summary>
        private static Direitos _atual = Direitos.Visualizador;
        /// <summary>
        /// While set, Carregar, Reavaliar, Instalar and Remover leave _atual alone, so pinned
        /// rights survive real evaluations.
        /// </summary>
        private static bool _fixadoParaTeste;

        public static Direitos Atual => _atual;
        public static event Action? Mudou;

        internal static void DefinirParaTeste(Direitos direitos)
        {
            // Passing null clears the pin and resets to viewer rights.
            _fixadoParaTeste = direitos is not null;
            Trocar(direitos ?? Direitos.Visualizador);
        }

        private static void Trocar(Direitos novos)
        {
            // Mudou fires only when Equals reports a difference, so listeners are not called when
            // repeated evaluations give the same rights.
            var mudou = !Equals(_atual, novos);
            _atual = novos;
            if (mudou) Mudou?.Invoke();
        }

        public static Direitos Carregar()
        {
            if (_fixadoParaTeste) return _atual;
            var avaliado = AvaliarAgora(gravarRastro: true);
            Trocar(avaliado);
            return avaliado;
        }

        public static void Reavaliar(bool soMelhorar)
        {
            if (_fixadoParaTeste) return;
            var agora = AvaliarAgora(gravarRastro: true);
            // With soMelhorar set, a read-only result never replaces rights that currently allow
            // writing, so this call can only keep or improve the current rights.
            if (soMelhorar && agora.SomenteLeitura && !_atual.SomenteLeitura) return;
            Trocar(agora);
        }

        /// <summary>
        /// Takes one of three paths. If the file parses, it is evaluated normally. If the file
        /// exists but does not parse, a placeholder with "?" fields goes through the same
        /// evaluation, so the result and its message come from AvaliacaoDaLicenca. If there is no
        /// file, the old trial check runs, with viewer rights as the fallback.
        /// </summary>
        internal static Direitos AvaliarAgora(bool gravarRastro)
        {
            try
            {
                var agora = Relogio();
                var estado = LerEstado();

                var texto = File.Exists(CaminhoDaLicenca)
                    ? File.ReadAllText(CaminhoDaLicenca)
                    : null;
                var arquivo = texto is null ? null : ArquivoDeLicenca.DeJson(texto);

                var direitos = arquivo is not null
                    ? AvaliacaoDaLicenca.Avaliar(agora, arquivo, Chaves, Maquina(),
                        VersaoDoPrograma, estado.UltimoUso)
                    : texto is not null
                        ? AvaliacaoDaLicenca.Avaliar(agora,
                            new ArquivoDeLicenca { Kid = "?", Payload = "?", Sig = "?" },
                            Chaves, Maquina(), VersaoDoPrograma, estado.UltimoUso)
                        : DaVersaoDeTesteAntiga(agora) ?? Direitos.Visualizador;

                // The last-use time only moves forward and is not written when the clock went
                // back. For example, with 10:00 stored and the clock now at 09:00, nothing is
                // saved, so the later stamp stays for the next check.
                if (gravarRastro && direitos.Situacao != SituacaoDaLicenca.RelogioVoltou
                    && (estado.UltimoUso is null || agora > estado.UltimoUso))
                {
                    estado.UltimoUso = agora;
                    GravarEstado(estado);
                }
                return direitos;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or CryptographicException or JsonException)
            {
                // Any file, permission, crypto or JSON failure turns into viewer rights instead of
                // an exception, so callers always get a Direitos value.
                return Direitos.Visualizador;
            }
        }

        private static Direitos? DaVersaoDeTesteAntiga(DateTime agora)
        {
            var validade = ValidadeDeTeste.Verificar();
            // An old-style trial counts only when its check is not SemLimite and it has an expiry
            // date; otherwise null sends the caller to viewer rights.
            var expira = validade.Situacao != SituacaoDaValidade.SemLimite
                && validade.Expira is { } fim ? fim : (DateTime?)null;
            if (expira is null) return null;
            return AvaliacaoDaLicenca.DoTesteAntigo(agora, expira.Value,
                validade.Situacao == SituacaoDaValidade.RelogioVoltou);
        }

        /// <summary>
        /// Returns null on success or a message for the user. An explicit segredo wins over one
        /// embedded in the file. The file's copy is cleared before saving, so the secret lives only
        /// in the protected state.
        /// </summary>
        public static string? Instalar(string texto, string? segredo = null)
        {
            var arquivo = ArquivoDeLicenca.DeJson(texto);
            if (arquivo is null)
                return "Este arquivo não é uma licença do NordaVex.";

            segredo ??= string.IsNullOrWhiteSpace(arquivo.Segredo) ? null : arquivo.Segredo.Trim();
            arquivo.Segredo = null;

            var estado = LerEstado();
            var direitos = AvaliacaoDaLicenca.Avaliar(Relogio(), arquivo, Chaves, Maquina(),
                VersaoDoPrograma, estado.UltimoUso);
            // A license that would give only read-only rights is rejected before anything is
            // written, so it never overwrites a license that is already installed.
            if (direitos.SomenteLeitura) return direitos.Mensagem;

            Directory.CreateDirectory(AppSettings.Pasta);
            File.WriteAllText(CaminhoDaLicenca, arquivo.ParaJson());
            if (segredo is not null) estado.Segredo = segredo;
            // Resetting the check time makes HoraDeConferir wait a full IntervaloDeConferencia
            // after every install, renewals included.
            estado.UltimaConferencia = Relogio();
            estado.IdDaLicenca = direitos.IdDaLicenca;
            GravarEstado(estado);

            if (!_fixadoParaTeste) Trocar(direitos);
            return null;
        }

        /// <summary>
        /// Clears the secret and id but keeps UltimoUso and BoasVindas. It then re-evaluates
        /// without recording use, which falls back to the old trial or viewer rights.
        /// </summary>
        public static void Remover()
        {
            if (File.Exists(CaminhoDaLicenca)) File.Delete(CaminhoDaLicenca);
            var estado = LerEstado();
            estado.Segredo = null;
            estado.IdDaLicenca = null;
            GravarEstado(estado);
            if (!_fixadoParaTeste) Trocar(AvaliarAgora(gravarRastro: false));
        }

        internal static void ApagarTudoDeTeste()
        {
            if (File.Exists(CaminhoDaLicenca)) File.Delete(CaminhoDaLicenca);
            if (File.Exists(CaminhoDoEstado)) File.Delete(CaminhoDoEstado);
        }

        /// <summary>
        /// True only when a license file exists and a secret is stored. It is also true if no check
        /// was ever recorded, or when 24 hours have passed; a check at 10:00 on one day makes the
        /// next one due at 10:00 the following day.
        /// </summary>
        public static bool HoraDeConferir()
        {
            if (!File.Exists(CaminhoDaLicenca)) return false;
            var estado = LerEstado();
            if (estado.Segredo is null) return false;
            return estado.UltimaConferencia is not { } ultima
                || Relogio() - ultima >= IntervaloDeConferencia;
        }

        public static async Task<string?> AtivarComCodigoAsync(string codigo)
        {
            var resposta = await ServidorDeLicencas.AtivarAsync(codigo.Trim(), Maquina(), VersaoDoPrograma);
            if (!resposta.Ok || resposta.Licenca is null)
                return resposta.Erro ?? "O servidor não devolveu a licença.";
            return Instalar(resposta.Licenca, resposta.Segredo);
        }

        public static async Task<string?> ComecarTesteAsync(string nome, string email)
        {
            var resposta = await ServidorDeLicencas.PedirTesteAsync(
                nome.Trim(), email.Trim(), Maquina(), VersaoDoPrograma);
            if (!resposta.Ok || resposta.Licenca is null)
                return resposta.Erro ?? "O servidor não devolveu a licença de teste.";
            return Instalar(resposta.Licenca, resposta.Segredo);
        }

        public static async Task<string?> ConferirAgoraAsync()
        {
            var estado = LerEstado();
            var direitos = _atual;
            // The id in the state file comes first, and the current rights' id is the fallback.
            // Without both an id and a secret, the server cannot be asked.
            var id = estado.IdDaLicenca ?? direitos.IdDaLicenca;
            if (string.IsNullOrEmpty(id) || estado.Segredo is null)
                return "Esta licença foi instalada por arquivo e não confere sozinha: " +
                       "para renovar, ative com o código ou com um arquivo novo.";

            var resposta = await ServidorDeLicencas.RenovarAsync(id, estado.Segredo,
                Maquina(), VersaoDoPrograma);
            if (resposta.Ok && resposta.Licenca is not null)
                return Instalar(resposta.Licenca, resposta.Segredo ?? estado.Segredo);
            return resposta.Erro ?? "O servidor não respondeu.";
        }

        /// <summary>
        /// Without an id and secret, it returns the plain login page. With them, it asks the server
        /// for a pass and adds it to the page as an escaped "entrar" query value. A failed request
        /// still returns the login page, with the server's error in front of the message.
        /// </summary>
        public static async Task<(string endereco, string recado)> EnderecoDaAreaDoClienteAsync()
        {
            var entrar = ServidorDeLicencas.PaginaDoSite("nordavex_cliente.php");
            var estado = LerEstado();
            var id = estado.IdDaLicenca ?? _atual.IdDaLicenca;

            if (string.IsNullOrEmpty(id) || estado.Segredo is null)
                return (entrar, "Abrindo a área do cliente: entre com o e-mail da compra e " +
                                "o código (ou use \"Esqueci o código\").");

            var resposta = await ServidorDeLicencas.PedirPasseAsync(id, estado.Segredo, Maquina());
            if (resposta.Ok && resposta.Passe is { Length: > 0 } passe)
            {
                var pagina = resposta.Pagina is { Length: > 0 } p ? p : "nordavex_cliente.php";
                return (ServidorDeLicencas.PaginaDoSite(pagina) + "?entrar=" + Uri.EscapeDataString(passe),
                        "Abrindo a sua área do cliente no navegador.");
            }
            return (entrar, (resposta.Erro ?? "O servidor não respondeu.") +
                            " Abrindo a página de entrar da área do cliente.");
        }

        public static async Task<string?> LiberarEsteComputadorAsync()
        {
            var estado = LerEstado();
            var id = estado.IdDaLicenca ?? _atual.IdDaLicenca;
            // The server is asked to release the computer only when an id and secret exist. If the
            // server refuses, nothing is removed locally; otherwise, or when there was nothing to
            // ask, Remover runs.
            if (!string.IsNullOrEmpty(id) && estado.Segredo is not null)
            {
                var resposta = await ServidorDeLicencas.LiberarAsync(id, estado.Segredo, Maquina());
                if (!resposta.Ok) return resposta.Erro ?? "O servidor não respondeu; " +
                    "a licença continua neste computador.";
            }
            Remover();
            return null;
        }

        /// <summary>
        /// Builds indented JSON with the code, machine identity, computer name and version, for
        /// activation outside the program; nothing is sent or saved here.
        /// </summary>
        public static string PedidoDeAtivacao(string codigo) =>
            JsonSerializer.Serialize(new
            {
                pedido = "ativacao-nordavex",
                codigo = codigo.Trim(),
                maquina = Maquina(),
                computador = Environment.MachineName,
                versao = VersaoDoPrograma.ToString(),
            }, new JsonSerializerOptions { WriteIndented = true });

        /// <summary>
        /// Each get reads and decrypts the whole state file; each set reads it, changes one field
        /// and writes everything back.
        /// </summary>
        public static bool BoasVindasJaMostradas
        {
            get => LerEstado().BoasVindas;
            set
            {
                var estado = LerEstado();
                estado.BoasVindas = value;
                GravarEstado(estado);
            }
        }

        /// <summary>
        /// A missing, unreadable, undecryptable or invalid JSON file gives a fresh empty state.
        /// Because the protection is per user, another Windows account also gets an empty state.
        /// </summary>
        private static EstadoDaLicenca LerEstado()
        {
            try
            {
                if (!File.Exists(CaminhoDoEstado)) return new EstadoDaLicenca();
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(CaminhoDoEstado), Salgado,
                    DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<EstadoDaLicenca>(bytes) ?? new EstadoDaLicenca();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or CryptographicException or JsonException)
            {
                return new EstadoDaLicenca();
            }
        }

        /// <summary>
        /// Write failures are ignored, so licensing keeps working with rights already in memory
        /// even if the state cannot be saved.
        /// </summary>
        private static void GravarEstado(EstadoDaLicenca e)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.Pasta);
                var aberto = JsonSerializer.SerializeToUtf8Bytes(e);
                var fechado = ProtectedData.Protect(aberto, Salgado,
                    DataProtectionScope.CurrentUser);
                File.WriteAllBytes(CaminhoDoEstado, fechado);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or CryptographicException) { }
        }

        /// <summary>
        /// Protect and Unprotect must use the same entropy bytes. Changing them makes existing
        /// state files undecryptable, so they are read as empty state.
        /// </summary>
        private static readonly byte[] Salgado =
            Encoding.UTF8.GetBytes("NordaVex.licenca.estado");

        /// <summary>
        /// Replaceable so tests can fix the time, machine identity and verification keys used by
        /// every evaluation.
        /// </summary>
        internal static Func<DateTime> Relogio { get; set; } = () => DateTime.UtcNow;
        internal static Func<string> Maquina { get; set; } = IdentidadeDaMaquina.DesteComputador;
        internal static IReadOnlyDictionary<string, byte[]> Chaves { get; set; } = ChavesDaFlex.Embutidas;

        public static readonly TimeSpan IntervaloDeConferencia = TimeSpan.FromHours(24);

        /// <summary>
        /// The JSON names are what the saved file contains. Changing a name makes that field read
        /// as default from existing files.
        /// </summary>
        private sealed class EstadoDaLicenca
        {
            [JsonPropertyName("ultimo_uso")] public DateTime? UltimoUso { get; set; }
            [JsonPropertyName("ultima_conferencia")] public DateTime? UltimaConferencia { get; set; }
            [JsonPropertyName("segredo")] public string? Segredo { get; set; }
            [JsonPropertyName("id")] public string? IdDaLicenca { get; set; }
            [JsonPropertyName("boas_vindas")] public bool BoasVindas { get; set; }
        }
    }

    /// <summary>
    /// The shape of every server reply. Only ok is required; the other fields are left null when
    /// the reply leaves them out.
    /// </summary>
    internal sealed record RespostaDoServidor(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("licenca")] string? Licenca = null,
        [property: JsonPropertyName("segredo")] string? Segredo = null,
        [property: JsonPropertyName("erro")] string? Erro = null,
        [property: JsonPropertyName("passe")] string? Passe = null,
        [property: JsonPropertyName("pagina")] string? Pagina = null);

    internal static class ServidorDeLicencas
    {
        public const string EnderecoPadrao = "https://licencas.example/licenca.php";
        /// <summary>
        /// A non-empty NORDAVEX_LICENCAS environment variable replaces the default address. It is
        /// read once, when the class is first used.
        /// </summary>
        public static string Endereco { get; set; } =
            Environment.GetEnvironmentVariable("NORDAVEX_LICENCAS") is { Length: > 0 } outro ? outro : EnderecoPadrao;

        /// <summary>
        /// The client does not dispose this handler, so a test can reuse it across many calls.
        /// </summary>
        internal static HttpMessageHandler? ManipuladorDeTeste { get; set; }

        /// <summary>
        /// Every action posts to the same address, and the "acao" field tells them apart.
        /// </summary>
        public static Task<RespostaDoServidor> AtivarAsync(string codigo, string maquina, Version versao) =>
            PostarAsync(new Dictionary<string, string>
            {
                ["acao"] = "ativar",
                ["codigo"] = codigo,
                ["maquina"] = maquina,
                ["computador"] = Environment.MachineName,
                ["versao"] = versao.ToString(),
            });

        public static Task<RespostaDoServidor> PedirTesteAsync(string nome, string email, string maquina, Version versao) =>
            PostarAsync(new Dictionary<string, string>
            {
                ["acao"] = "teste",
                ["nome"] = nome,
                ["email"] = email,
                ["maquina"] = maquina,
                ["computador"] = Environment.MachineName,
                ["versao"] = versao.ToString(),
            });

        public static Task<RespostaDoServidor> RenovarAsync(string id, string segredo, string maquina, Version versao) =>
            PostarAsync(new Dictionary<string, string>
            {
                ["acao"] = "renovar",
                ["id"] = id,
                ["segredo"] = segredo,
                ["maquina"] = maquina,
                ["versao"] = versao.ToString(),
            });

        public static Task<RespostaDoServidor> LiberarAsync(string id, string segredo, string maquina) =>
            PostarAsync(new Dictionary<string, string>
            {
                ["acao"] = "liberar",
                ["id"] = id,
                ["segredo"] = segredo,
                ["maquina"] = maquina,
            });

        public static Task<RespostaDoServidor> PedirPasseAsync(string id, string segredo, string maquina) =>
            PostarAsync(new Dictionary<string, string>
            {
                ["acao"] = "portal",
                ["id"] = id,
                ["segredo"] = segredo,
                ["maquina"] = maquina,
            });

        public static string PaginaDoSite(string pagina)
        {
            // Keeps everything up to and including the last slash of Endereco and appends the
            // page, for example a base ending in licenca.php with nordavex_cliente.php gives the
            // same folder with nordavex_cliente.php.
            var barra = Endereco.LastIndexOf('/');
            return (barra >= 0 ? Endereco[..(barra + 1)] : "") + pagina;
        }

        /// <summary>
        /// Creates a client per call with a 20-second timeout and a user agent carrying the program
        /// version. A readable JSON body is returned as is, even with an error status. An
        /// unreadable body gives a failure reply whose text depends on the status; for example, a
        /// 503 puts the code 503 in the message.
        /// </summary>
        private static async Task<RespostaDoServidor> PostarAsync(Dictionary<string, string> corpo)
        {
            try
            {
                var manipulador = ManipuladorDeTeste;
                using var http = manipulador is null
                    ? new HttpClient()
                    : new HttpClient(manipulador, disposeHandler: false);
                http.Timeout = TimeSpan.FromSeconds(20);
                http.DefaultRequestHeaders.UserAgent.ParseAdd($"NordaVex/{Licenciamento.VersaoDoPrograma}");

                using var conteudo = new StringContent(
                    JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
                using var resposta = await http.PostAsync(Endereco, conteudo);
                var texto = await resposta.Content.ReadAsStringAsync();

                RespostaDoServidor? lida = null;
                try { lida = JsonSerializer.Deserialize<RespostaDoServidor>(texto); }
                catch (JsonException) { }
                return lida ?? new RespostaDoServidor(false, Erro:
                    resposta.IsSuccessStatusCode
                        ? "O servidor de licenças respondeu algo que o NordaVex não entende."
                        : $"O servidor de licenças não atendeu (código {(int)resposta.StatusCode}). Tente de novo mais tarde.");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                or InvalidOperationException)
            {
                // Network errors and timeouts (the client reports a timeout as
                // TaskCanceledException) become a failure reply instead of an exception, so
                // callers only ever check Ok.
                return new RespostaDoServidor(false, Erro:
                    "Sem conexão com o servidor de licenças. Confira a internet e tente de novo — " +
                    "enquanto isso, a licença que já está no computador continua valendo até o prazo dela.");
            }
        }
    }
}
