// Stand-in de l'API Brevo : POST v3/smtp/email (e-mail transactionnel) et
// v3/transactionalSMS/send (SMS), clé « api-key » vérifiée, champs obligatoires contrôlés ;
// chaque envoi accepté est gardé (corps JSON) et reçoit un messageId, comme chez Brevo.
// GET v3/account décrit le compte de la clé (test de l'opérateur).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NorlaZa.Borne.Stubs;

public sealed class BrevoStub : LoopbackHttpStub
{
    private readonly string _key;
    private readonly List<JsonNode> _emails = new();
    private readonly List<JsonNode> _sms = new();
    private int _next;

    public BrevoStub(string key) => _key = key;

    public List<JsonNode> Emails { get { lock (_emails) return _emails.ToList(); } }
    public List<JsonNode> Sms { get { lock (_sms) return _sms.ToList(); } }

    protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        var (list, required) = path switch
        {
            "/v3/smtp/email" => (_emails, new[] { "sender", "to", "subject" }),
            "/v3/transactionalSMS/send" => (_sms, new[] { "sender", "recipient", "content" }),
            _ => (null, Array.Empty<string>()),
        };
        var account = request.HttpMethod == "GET" && path == "/v3/account";
        if (!account && (request.HttpMethod != "POST" || list is null)) { Reply(response, 404, "{\"code\":\"not_found\"}"); return; }
        if (request.Headers["api-key"] != _key) { Reply(response, 401, "{\"code\":\"unauthorized\",\"message\":\"Key not found\"}"); return; }
        if (account) { Reply(response, 200, "{\"email\":\"borne@example.org\",\"companyName\":\"Compte de test\"}"); return; }
        var body = JsonNode.Parse(Encoding.UTF8.GetString(ReadBody(request)));
        var missing = required.FirstOrDefault(f => body?[f] is null);
        if (missing is not null) { Reply(response, 400, $"{{\"code\":\"missing_parameter\",\"message\":\"{missing} is missing\"}}"); return; }
        lock (list) list.Add(body!);
        Reply(response, 201, $"{{\"messageId\":\"<{Interlocked.Increment(ref _next)}@brevo-stub>\"}}");
    }
}
