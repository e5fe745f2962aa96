// Stand-in d'un serveur SMTP (celui du compte e-mail de la borne) : dialogue SMTP minimal sur
// 127.0.0.1 — EHLO/HELO, AUTH PLAIN ou LOGIN (mauvais mot de passe : 535), MAIL FROM, RCPT TO,
// DATA (points doublés retirés), RSET, NOOP, QUIT — et garde chaque message reçu.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NorlaZa.Borne.Stubs;

public sealed class SmtpStub : IDisposable
{
    public sealed record Message(string From, List<string> To, string Data);

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _user;
    private readonly string _password;
    private readonly List<Message> _messages = new();

    public SmtpStub(string user, string password)
    {
        _user = user;
        _password = password;
        _listener.Start();
        _ = Task.Run(Loop);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public List<Message> Messages { get { lock (_messages) return _messages.ToList(); } }

    private async Task Loop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { break; }
            _ = Task.Run(() => { using (client) try { Session(client.GetStream()); } catch { } });
        }
    }

    private void Session(NetworkStream stream)
    {
        var reader = new StreamReader(stream, Encoding.UTF8);
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        writer.WriteLine("220 127.0.0.1 ESMTP stand-in");
        bool authed = false;
        string? from = null;
        var to = new List<string>();
        while (reader.ReadLine() is { } line)
        {
            var verb = line.Split(' ')[0].ToUpperInvariant();
            switch (verb)
            {
                case "EHLO":
                    writer.WriteLine("250-127.0.0.1");
                    writer.WriteLine("250-8BITMIME");
                    writer.WriteLine("250 AUTH PLAIN LOGIN");
                    break;
                case "HELO": writer.WriteLine("250 127.0.0.1"); break;
                case "AUTH":
                    var args = line.Split(' ');
                    string user, pass;
                    if (args[1].Equals("PLAIN", StringComparison.OrdinalIgnoreCase))
                    {
                        var b64 = args.Length > 2 ? args[2] : Ask(writer, reader, "");
                        var fields = Encoding.UTF8.GetString(Convert.FromBase64String(b64)).Split('\0');
                        (user, pass) = (fields[1], fields[2]);
                    }
                    else
                    {
                        user = args.Length > 2 ? Unb64(args[2]) : Unb64(Ask(writer, reader, "VXNlcm5hbWU6"));
                        pass = Unb64(Ask(writer, reader, "UGFzc3dvcmQ6"));
                    }
                    authed = user == _user && pass == _password;
                    writer.WriteLine(authed ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
                    break;
                case "MAIL":
                    if (!authed) { writer.WriteLine("530 5.7.0 Authentication required"); break; }
                    from = Address(line);
                    to.Clear();
                    writer.WriteLine("250 2.1.0 OK");
                    break;
                case "RCPT":
                    if (from is null) { writer.WriteLine("503 5.5.1 MAIL first"); break; }
                    to.Add(Address(line));
                    writer.WriteLine("250 2.1.5 OK");
                    break;
                case "DATA":
                    if (to.Count == 0) { writer.WriteLine("503 5.5.1 RCPT first"); break; }
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while (reader.ReadLine() is { } l && l != ".")
                        data.Append(l.StartsWith("..") ? l[1..] : l).Append("\r\n");
                    lock (_messages) _messages.Add(new Message(from!, to.ToList(), data.ToString()));
                    from = null;
                    writer.WriteLine("250 2.0.0 OK queued");
                    break;
                case "RSET": from = null; to.Clear(); writer.WriteLine("250 2.0.0 OK"); break;
                case "NOOP": writer.WriteLine("250 2.0.0 OK"); break;
                case "QUIT": writer.WriteLine("221 2.0.0 Bye"); return;
                default: writer.WriteLine("502 5.5.2 Command not recognized"); break;
            }
        }
    }

    private static string Ask(StreamWriter writer, StreamReader reader, string challenge)
    {
        writer.WriteLine("334 " + challenge);
        return reader.ReadLine() ?? "";
    }

    private static string Unb64(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));

    private static string Address(string line)
    {
        int a = line.IndexOf('<'), b = line.IndexOf('>');
        return a >= 0 && b > a ? line[(a + 1)..b] : "";
    }

    public void Dispose() => _listener.Stop();
}
