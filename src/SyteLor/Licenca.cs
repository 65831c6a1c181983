using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace SyteLor.App;

/// Confere a chave e qual e a situacao, falando com o site.
/// A licenca que chega do site vem ASSINADA; aqui so confirmamos a assinatura com a
/// chave publica, que esta embutida no programa (ela nao segredo nenhum).
public static class Licenca
{
    /// <summary>
    /// The environment variable replaces the site address, e.g. to point at a local server.
    /// </summary>
    public static readonly string Site = Environment.GetEnvironmentVariable("SYTELOR_SITE") ?? "https://print.vendor.example";

    // Chave publica da assinatura, pareada com a CHAVE_PRIVADA guardada no site.
    // Ela nao segredo: serve so para o programa conferir que a licenca veio do site.
    // Pode ficar aqui, no codigo: ninguem consegue usa-la para assinar licenca nenhuma,
    // que e o outro lado do segredo.
    private const string ChavePublica =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETx8flNqVnj9ilXeBTYX3zWWE35GX9cD//eO4SVFKrcsRWfBaewfkuYjqR40UpC/y+pnek+/UROKU5N/FF9N5jQ==";

    /// <summary>
    /// One shared client for every call. The 20-second timeout surfaces as TaskCanceledException,
    /// which PostarComErro turns into the no-connection message.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Site),
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>
    /// Arquivo must stay above _d: static initializers run in text order, and Carregar reads
    /// Arquivo.
    /// </summary>
    private static readonly string Arquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyteLor", "licenca.json");

    private static Dados _d = Carregar();

    /// Impressao gratis de teste, em dias.
    private const int DiasTeste = 7;

    /// Volta sempre que a situacao da licenca mudar, para a janela se redesenhar.
    public static event Action Mudou;

    /// Identificador desta maquina. Embutido na licenca, entao a chave nao serve noutra maquina.
    /// Usa o MachineGuid do Windows: cada instalacao do Windows tem o seu.
    public static string Maquina { get; } = CalcularMaquina();

    /// Se a licenca nao passa aqui, ela foi feita para outra maquina ou esta vencida.
    public static bool Licenciado => LerLicenca() != null;

    /// Para quem e a licenca, se tiver uma.
    public static string EmailLicenca => LerLicenca()?["email"]?.GetValue<string>();

    /// A chave que esta maquina ativou.
    public static string Chave => _d.Chave;

    /// Outra maquina assumiu minha chave.
    public static bool DerrubadaPorOutro => _d.Situacao == "ativada-em-outro";

    /// Fim do teste grátis. A contagem roda AQUI, na maquina, a partir do teste
    /// assinado que o site mandou para esta maquina.
    public static DateTime FimTeste
    {
        get
        {
            // The trial counts only if its signed maquina matches this machine. A trial token from
            // another machine gives MinValue, which reads as an ended trial.
            var t = Ler(_d.Teste);
            if (t != null && t["maquina"]?.GetValue<string>() == Maquina)
                return DateTimeOffset.FromUnixTimeMilliseconds(t["fim"].GetValue<long>()).LocalDateTime;
            return DateTime.MinValue;
        }
    }

    /// Ainda nunca criou o teste (nunca conferiu com o site): e o primeiro uso.
    public static bool SemTeste => Ler(_d.Teste) == null && !Licenciado;

    /// O relogio do computador parece estar no passado. A estimativa vem do emissor das
    /// proprias licencas e testes recebidos, com folga de duas horas para fuso e ajuste
    /// manual. Se o relogio estiver antes disso, o app suspende a impressao ate o
    /// horario ser corrigido.
    public static bool RelogioAtrasado
    {
        get
        {
            // The issue time is in Unix ms, taking the largest from the trial and the licence.
            // Example: emitido 1_700_000_000_000 flags any clock below 1_699_992_800_000. With no
            // token the limit stays 0 and the clock is never flagged.
            long limite = 0;
            foreach (var token in new[] { _d.Teste, _d.Licenca })
            {
                var claims = Ler(token);
                if (claims?["emitido"] != null) limite = Math.Max(limite, claims["emitido"].GetValue<long>());
            }
            return limite > 0 && DateTimeOffset.Now.ToUnixTimeMilliseconds() < limite - 2 * 3600_000L;
        }
    }

    public static TimeSpan TempoRestante => FimTeste - DateTime.Now;

    /// <summary>
    /// Rounds up: 2.1 days left shows 3. Ended trials, and MinValue, show 0.
    /// </summary>
    public static int DiasRestantes => Math.Max(0, (int)Math.Ceiling(TempoRestante.TotalDays));

    /// Pode imprimir. Licenca no nome destravada ou teste dentro do prazo.
    public static bool PodeUsar => !RelogioAtrasado && (Licenciado || DateTime.Now < FimTeste);

    /// De quando e esta leitura. Com o site fora do ar ela pode ser de dias atras,
    /// e a janela mostra isso em vez de inventar certeza.
    public static DateTime UltimaConferencia { get; private set; } = DateTime.MinValue;

    /// Texto curto do prazo, pensado para quem le "quanto tempo eu ainda tenho".
    /// Dia e contado em 24 horas corridas a partir do horario real do teste.
    public static string Contador
    {
        get
        {
            // Examples: 1 day 5 h gives "faltam 1 dia e 5 horas", 23 h 59 min gives "faltam 23
            // horas". A negative span falls through to the last line, but Resumo only calls this
            // while the trial is running.
            var t = TempoRestante;
            if (t.TotalHours >= 24)
            {
                int dias = (int)t.TotalDays, horas = t.Hours;
                return "faltam " + dias + (dias == 1 ? " dia" : " dias")
                     + (horas > 0 ? " e " + horas + (horas == 1 ? " hora" : " horas") : "");
            }
            if (t.TotalMinutes >= 60)
                return "faltam " + (int)t.TotalHours + ((int)t.TotalHours == 1 ? " hora" : " horas");
            return "falta menos de 1 hora";
        }
    }

    /// O que contar na janela. Licenca vence tudo; depois o teste, que se conta por aqui.
    public static string Resumo
    {
        get
        {
            // Order matters: a clock behind the issue time hides even a valid licence.
            if (RelogioAtrasado) return "O relógio do computador está atrasado. Acerte a data e a hora.";
            if (Licenciado) return "Licenciado para " + EmailLicenca;
            if (DerrubadaPorOutro) return "Sua chave foi ativada em outro computador";
            if (SemTeste) return "Conecte à internet para começar o teste grátis";
            if (DateTime.Now < FimTeste) return "Teste grátis: " + Contador;
            return "O teste grátis acabou";
        }
    }

    /// A contagem mudou (virou o dia, licenciou). Manda a janela se atualizar.
    public static void Recontar() => Mudou?.Invoke();

    /// Pergunta o estado ao site. Silencia em qualquer falha: sem conferencia a licenca atual vale.
    /// No primeiro uso o site cria o teste, uma vez por maquina.
    public static async Task Conferir()
    {
        try
        {
            var r = await Postar("/api/estado", new { maquina = Maquina, chave = _d.Chave, versao = Versao() });
            if (r == null) return;
            UltimaConferencia = DateTime.Now;

            bool antes = Licenciado;
            // A response without a trial keeps the stored one. Situacao is replaced even by null.
            _d.Teste = r["teste"]?.GetValue<string>() ?? _d.Teste;
            _d.Situacao = r["situacao"]?.GetValue<string>();

            // A licenca que chegou substitui a guardada. Sem licenca na resposta, a guardada
            // so cai se a chave foi ativada em outra maquina ou e invalida.
            var lic = r["licenca"]?.GetValue<string>();
            // The key comes from the signed claims when readable; otherwise the stored key stays.
            if (lic != null) { _d.Licenca = lic; _d.Chave = Ler(lic)?["chave"]?.GetValue<string>() ?? _d.Chave; }
            else if (_d.Situacao is "ativada-em-outro" or "chave-invalida") _d.Licenca = null;

            Salvar();
            // Logs only when the licensed state flips, not on every check.
            if (antes != Licenciado) Log.Escrever("licenca: " + Resumo);
            Mudou?.Invoke();
        }
        catch (Exception e)
        {
            Log.Escrever("licenca: nao conferi (" + e.Message + ")");
        }
    }

    /// Gruda a chave nesta maquina (troca a anterior) e pede licenca. Devolve o erro, se der.
    public static async Task<string> Ativar(string chave)
    {
        var (ok, r, erro) = await PostarComErro("/api/ativar", new { maquina = Maquina, chave });
        if (!ok) return erro;
        GuardarLicenca(r["licenca"].GetValue<string>());
        return null;
    }

    /// Pede o Pix do pedido. Em erro devolve o motivo; sem internet, diz para tentar de novo.
    public static async Task<(Pix pix, string erro)> GerarPix(string email)
    {
        var (ok, r, erro) = await PostarComErro("/api/pix", new { maquina = Maquina, email });
        if (!ok) return (null, erro);
        return (new Pix(
            r["pedido"].GetValue<string>(),
            r["valor"].GetValue<decimal>(),
            r["copiaCola"].GetValue<string>(),
            r["qr"]?.GetValue<string>() ?? "",
            DateTimeOffset.FromUnixTimeMilliseconds(r["expira"].GetValue<long>()).LocalDateTime,
            email,
            r["status"]?.GetValue<string>() ?? "pendente",
            r["ativo"]?.GetValue<bool>() ?? false), null);
    }

    /// Pergunta se o Pix foi pago. Quando foi, a licenca sai JUNTO, aqui mesmo:
    /// a chave nao depende de quem olhou a janela, nem do e-mail chegar.
    public static async Task<string> SituacaoPedido(string pedido)
    {
        var r = await Postar("/api/pedido", new { maquina = Maquina, pedido });
        // No response reads as "pendente", so the caller simply asks again later.
        var s = r?["status"]?.GetValue<string>() ?? "pendente";
        var lic = r?["licenca"]?.GetValue<string>();
        // GuardarLicenca still drops a licence whose signature does not verify.
        if (s == "pago" && lic != null) GuardarLicenca(lic);
        return s;
    }

    /// Reenvia para o e-mail a chave deste computador, sem pagar de novo nem ativar nada.
    /// Resposta igual para e-mail cadastrado ou nao, para nao dizer quais tem conta.
    public static async Task<(bool ok, string msg)> Resgatar(string email)
    {
        var (ok, r, erro) = await PostarComErro("/api/resgatar", new { email });
        return ok ? (true, r["mensagem"].GetValue<string>()) : (false, erro);
    }

    /// Um Pix em aberto: o que cobrar agora e para onde mandar o dinheiro.
    public sealed record Pix(string Pedido, decimal Valor, string CopiaCola, string QrBase64,
        DateTime Expira, string Email, string Status, bool Ativo);

    /// Guarda uma licenca recebida do site, se a assinatura conferir.
    /// Usada por ativar e pelo pagamento.
    private static void GuardarLicenca(string lic)
    {
        var claims = Ler(lic);
        if (claims == null) return;
        _d.Licenca = lic;
        // The key is taken from the signed claims and replaces the stored one, even with null.
        _d.Chave = claims["chave"]?.GetValue<string>();
        _d.Situacao = "licenciado";
        Salvar();
        Log.Escrever("licenca ativada: " + _d.Chave);
        Mudou?.Invoke();
    }

    // ---------- conversa com o site ----------

    private static async Task<JsonNode> Postar(string rota, object corpo)
    {
        var (ok, json, _) = await PostarComErro(rota, corpo);
        return ok ? json : null;
    }

    /// Conversa com o site e traz o motivo ("erro" que o site deu).
    /// Erro de rede vira mensagem de internet.
    private static async Task<(bool ok, JsonNode json, string erro)> PostarComErro(string rota, object corpo)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(rota, corpo);
            var texto = await resp.Content.ReadAsStringAsync();
            JsonNode json = null;
            // A body that is not JSON is tolerated: the error then falls back to the status, e.g.
            // "O servidor respondeu 502.".
            try { json = JsonNode.Parse(texto); } catch (JsonException) { }
            return resp.IsSuccessStatusCode && json != null
                ? (true, json, null)
                : (false, json, json?["erro"]?.GetValue<string>() ?? "O servidor respondeu " + (int)resp.StatusCode + ".");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (false, null, "Sem conexão com a internet. Confira e tente de novo.");
        }
    }

    /// Le a licenca ja conferida. Soma dois seguros: a ASSINATURA da licenca e a conferencia
    /// de que ela e desta maquina e ainda nao venceu. A assinatura impede forjar uma licenca
    /// editando o arquivo do proprio computador; a validade (validaAte) faz a licenca
    /// vencer sem novas conferencias.
    private static JsonNode LerLicenca()
    {
        var c = Ler(_d.Licenca);
        // Requiring tipo "licenca" keeps a signed trial token, from the same key, from passing as
        // a licence.
        if (c == null || c["tipo"]?.GetValue<string>() != "licenca" ||
            c["maquina"]?.GetValue<string>() != Maquina) return null;
        return DateTimeOffset.FromUnixTimeMilliseconds(c["validaAte"].GetValue<long>()) <= DateTimeOffset.Now
            ? null : c;
    }

    /// Abre um token "conteudo.assinatura" (assinatura em ECDSA SHA-256), confere com a
    /// chave publica e devolve o conteudo. Nulo se nao for do site.
    private static JsonNode Ler(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var partes = token.Split('.');
        // Exactly one dot: payload and signature, both base64url.
        if (partes.Length != 2) return null;
        try
        {
            using var dsa = ECDsa.Create();
            dsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ChavePublica), out _);
            // The signature covers the ASCII text of the encoded payload, not the decoded JSON.
            // Any decoding or parsing error also gives null.
            if (!dsa.VerifyData(Encoding.ASCII.GetBytes(partes[0]), Base64Url(partes[1]),
                    HashAlgorithmName.SHA256)) return null;
            return JsonNode.Parse(Base64Url(partes[0]));
        }
        catch (Exception) { return null; }
    }

    private static byte[] Base64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: length 22 gets two '=' to reach 24, and a multiple of 4 gets none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// MachineGuid: estavel por instalacao do Windows, sobrevive a troca de monitor e
    /// fica diferente ate em PCs de mesma marca/modelo. Fallback caso o registro falhe.
    private static string CalcularMaquina()
    {
        var origem = "";
        try
        {
            // The 64-bit view makes a 32-bit process read the same MachineGuid.
            using var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = b.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            origem = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception) { }
        if (origem == "")
            origem = Environment.MachineName + "|" + Environment.UserName;
        // First 16 bytes of SHA-256, giving 32 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origem + "|sytelor")), 0, 16).ToLowerInvariant();
    }

    private static string Versao() =>
        typeof(Licenca).Assembly.GetName().Version?.ToString(3) ?? "";

    private static Dados Carregar()
    {
        // A missing, unreadable or null-deserializing file yields empty data. The last two cases
        // overwrite the file.
        try { if (File.Exists(Arquivo)) return JsonSerializer.Deserialize<Dados>(File.ReadAllText(Arquivo)) ?? new Dados(); }
        catch (Exception) { }
        var novo = new Dados();
        // _d is still null during static init, and Salvar serializes _d, so it is assigned first.
        _d = novo; Salvar(); return novo;
    }

    private static void Salvar()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
            File.WriteAllText(Arquivo, JsonSerializer.Serialize(_d, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Escrever("licenca: nao gravei o arquivo (" + e.Message + ")"); }
    }

    private sealed class Dados
    {
        public string Chave { get; set; }           // chave colada pelo cliente
        public string Licenca { get; set; }         // licenca assinada, vinda do site
        public string Teste { get; set; }           // teste gratis, assinado, amarrado a esta maquina
        public string Situacao { get; set; }        // situacao que o site informou
    }
}
