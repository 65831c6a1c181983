// SUBSTITUTO do site do SyteLor (servidor de licenca e cobranca por PIX), que nao da para ter aqui.
// Nao e o site: so responde as cinco rotas que Licenca.cs chama, nos formatos que ela le, para o
// programa e os testes rodarem nesta maquina. Como servidor de licenca ele SEMPRE recusa (nem teste
// gratis nem licenca); como cobranca, todo pedido fica "pendente". So o teste, pela rota
// /teste/pagar, marca um pedido como pago, com o texto de licenca que o proprio teste manda.
// Uso: dotnet run --project stubs/site -- 5080   (escuta em http://127.0.0.1:5080/)
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var porta = args.Length > 0 ? int.Parse(args[0]) : 5080;
const decimal Valor = 29.90m;
var pedidos = new ConcurrentDictionary<string, string?>(); // pedido -> licenca (null enquanto pendente)

var ouvinte = new HttpListener();
ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
ouvinte.Start();
Console.WriteLine($"substituto do site ouvindo em http://127.0.0.1:{porta}/");

while (true)
{
    var ctx = await ouvinte.GetContextAsync();
    JsonNode? corpo = null;
    try { corpo = JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()); }
    catch (JsonException) { }
    var (codigo, resposta) = Responder(ctx.Request.Url!.AbsolutePath, corpo);
    var bytes = Encoding.UTF8.GetBytes(resposta.ToJsonString());
    ctx.Response.StatusCode = codigo;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();
}

(int, JsonObject) Responder(string rota, JsonNode? corpo)
{
    string? Campo(string nome) => corpo?[nome]?.GetValue<string>();
    switch (rota)
    {
        case "/api/estado":
            return (200, new JsonObject { ["situacao"] = "sem-licenca" });
        case "/api/ativar":
            return (403, new JsonObject { ["erro"] = "Chave não encontrada." });
        case "/api/pix":
            var id = Guid.NewGuid().ToString("N")[..12];
            pedidos[id] = null;
            return (200, new JsonObject
            {
                ["pedido"] = id,
                ["valor"] = Valor,
                ["copiaCola"] = $"PIX-SUBSTITUTO|pedido={id}|valor={Valor.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                ["expira"] = DateTimeOffset.Now.AddDays(1).ToUnixTimeMilliseconds(),
                ["status"] = "pendente",
                ["ativo"] = true,
            });
        case "/api/pedido":
            if (Campo("pedido") is not { } pedido || !pedidos.TryGetValue(pedido, out var licenca))
                return (404, new JsonObject { ["erro"] = "Pedido não encontrado." });
            return licenca == null
                ? (200, new JsonObject { ["status"] = "pendente" })
                : (200, new JsonObject { ["status"] = "pago", ["licenca"] = licenca });
        case "/api/resgatar":
            return (200, new JsonObject { ["mensagem"] = "Se esse e-mail tiver uma compra, a chave foi enviada para ele." });
        case "/teste/pagar":
            if (Campo("pedido") is not { } pago || !pedidos.ContainsKey(pago))
                return (404, new JsonObject { ["erro"] = "Pedido não encontrado." });
            pedidos[pago] = Campo("licenca") ?? "";
            return (200, new JsonObject { ["status"] = "pago" });
        default:
            return (404, new JsonObject { ["erro"] = "Rota desconhecida." });
    }
}
