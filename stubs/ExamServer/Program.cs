// Stand-in for the real exam server, which can't be had here. Serves the HTTP contract the MivoBex
// client uses on 127.0.0.1, from a data file, keeping state in memory.
// Usage: ExamServer.exe http://127.0.0.1:5080/ data.json [setupFolder]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ExamServer
{
    public class Data
    {
        public List<UserRec> Users { get; set; } = new();
        public List<Zone> Zones { get; set; } = new();
        public List<Exam> Exams { get; set; } = new();
    }

    public class UserRec
    {
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public int UserId { get; set; }
        public int HozeId { get; set; }
        public string ScannerModel { get; set; } = "";
        public bool IsActive { get; set; } = true;
    }

    public class Zone
    {
        public int HozeId { get; set; }
        public string HozeName { get; set; } = "";
        public List<Candidate> Candidates { get; set; } = new();
    }

    public class Candidate
    {
        public int AzmonId { get; set; }
        public int Dav { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
    }

    public class Exam
    {
        public int AzmonId { get; set; }
        public string Tarikh { get; set; } = "";
        public string AzmonName { get; set; } = "";
        public bool IsActive { get; set; }
    }

    public class StoredResult
    {
        public long Seq, AzmonId, PicId;
        public int Dav;
        public string Answers = "", PicAdr = "";
    }

    public class BadRequest : Exception
    {
        public BadRequest(string message) : base(message) { }
    }

    public static class Program
    {
        static Data _data = new();
        static string? _setupFolder;
        static readonly string _photoFolder = Path.Combine(Path.GetTempPath(), "ExamServer-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        static readonly Dictionary<(long azmon, long pic), StoredResult> _results = new();
        static readonly Dictionary<(long azmon, int dav), string> _photos = new();
        static long _seq, _photoId;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ExamServer.exe http://127.0.0.1:5080/ data.json [setupFolder]");
                return 2;
            }
            _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(args[1]), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            _setupFolder = args.Length > 2 ? args[2] : null;

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("ExamServer listening on " + args[0]);
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (BadRequest ex) { Send(ctx, 400, new { error = ex.Message }); }
                catch (Exception ex) { Send(ctx, 500, new { error = ex.Message }); }
                Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} -> {ctx.Response.StatusCode}");
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string method = ctx.Request.HttpMethod;
            if (path.StartsWith("/setup/") && (method == "GET" || method == "HEAD"))
            {
                ServeSetup(ctx, Uri.UnescapeDataString(path.Substring("/setup/".Length)));
                return;
            }
            if (path == "/api/getAzmon" && method == "GET")
            {
                GetAzmon(ctx);
                return;
            }
            if (method != "POST")
            {
                Send(ctx, 404, new { error = "not found" });
                return;
            }
            switch (path)
            {
                case "/api/auth/login": Login(ctx, Body(ctx)); break;
                case "/api/getDavs": GetDavs(ctx, Body(ctx)); break;
                case "/api/getPas": GetPas(ctx, Body(ctx)); break;
                case "/api/taeedPas": TaeedPas(ctx, Body(ctx)); break;
                case "/api/insertResultBatch": InsertResults(ctx, Body(ctx), corrected: false); break;
                case "/api/insertNewResult": InsertResults(ctx, Body(ctx), corrected: true); break;
                case "/api/insertPic": InsertPic(ctx); break;
                case "/api/client/get-missing-data": MissingData(ctx, Body(ctx)); break;
                default: Send(ctx, 404, new { error = "not found" }); break;
            }
        }

        static void Login(HttpListenerContext ctx, JsonElement body)
        {
            string userName = Str(body, "username") ?? throw new BadRequest("username is required");
            string hash = Str(body, "password") ?? throw new BadRequest("password is required");
            var user = _data.Users.FirstOrDefault(u => u.UserName == userName);
            if (user == null || !string.Equals(Sha256Hex(user.Password), hash, StringComparison.OrdinalIgnoreCase))
            {
                Send(ctx, 401, new { error = "نام کاربری یا رمز عبور نادرست است" });
                return;
            }
            var zone = _data.Zones.FirstOrDefault(z => z.HozeId == user.HozeId);
            Send(ctx, 200, new
            {
                userId = user.UserId,
                userName = user.UserName,
                hozeId = user.HozeId,
                hozename = zone?.HozeName ?? "",
                scannerModel = user.ScannerModel ?? "",
                isActive = user.IsActive
            });
        }

        static void GetAzmon(HttpListenerContext ctx)
        {
            int hozeId = QueryInt(ctx, "hozeId"), azmonId = QueryInt(ctx, "azmonId");
            var exams = _data.Exams.Where(e => (azmonId <= 0 || e.AzmonId == azmonId)
                && (hozeId <= 0 || Candidates(hozeId, e.AzmonId).Any()));
            Send(ctx, 200, exams.Select(e => new { azmonId = e.AzmonId, tarikh = e.Tarikh, azmonName = e.AzmonName, isActive = e.IsActive }).ToList());
        }

        static void GetDavs(HttpListenerContext ctx, JsonElement body)
        {
            int hozeId = Int(body, "hozeId"), azmonId = Int(body, "azmonId");
            var list = _data.Zones.Where(z => hozeId <= 0 || z.HozeId == hozeId)
                .SelectMany(z => z.Candidates.Where(c => azmonId <= 0 || c.AzmonId == azmonId)
                    .Select(c => new { azmonId = c.AzmonId, dav = c.Dav, hozeId = z.HozeId, firstName = c.FirstName, lastName = c.LastName }))
                .ToList();
            Send(ctx, 200, list);
        }

        static void GetPas(HttpListenerContext ctx, JsonElement body)
        {
            int azmonId = Int(body, "azmonId"), dav = Int(body, "dav");
            var result = Latest(azmonId, dav);
            _photos.TryGetValue((azmonId, dav), out var photo);
            if (result == null && photo == null)
            {
                Send(ctx, 404, new { error = "پاسخنامه‌ای برای این داوطلب ثبت نشده" });
                return;
            }
            Send(ctx, 200, new { pas = result?.Answers ?? "", picAdr = photo ?? result!.PicAdr });
        }

        static void TaeedPas(HttpListenerContext ctx, JsonElement body)
        {
            int azmonId = Int(body, "azmonId"), dav = Int(body, "dav"), vaz = Int(body, "vaz");
            if (Latest(azmonId, dav) == null)
            {
                Send(ctx, 404, new { error = "پاسخنامه‌ای برای این داوطلب ثبت نشده" });
                return;
            }
            Send(ctx, 200, new { success = true, message = "ثبت شد", azmonId, dav, vaz });
        }

        static void InsertResults(HttpListenerContext ctx, JsonElement body, bool corrected)
        {
            if (body.ValueKind != JsonValueKind.Array)
                throw new BadRequest("an array of results is expected");
            var items = body.EnumerateArray().Select(e => (r: new StoredResult
            {
                AzmonId = Long(e, "azmon_id"), Dav = Int(e, "dav"), PicId = Long(e, "pic_id"), PicAdr = Str(e, "pic_adr") ?? ""
            }, pas: Str(e, "pas"))).ToList();
            var results = new List<object>();
            int inserted = 0;
            foreach (var (r, pas) in items)
            {
                bool decoded = MivoBex.Classes.OmPayloadParser.TryParse(pas, out int pasDav, out string answers);
                // the number comes from pas when pas holds one, else from the row's dav (typed by hand); a corrected row always carries it in dav
                int dav = !corrected && decoded ? pasDav : r.Dav;
                bool ok = dav > 0 && r.PicId > 0 && _data.Exams.Any(e => e.AzmonId == r.AzmonId);
                if (ok)
                {
                    r.Dav = dav;
                    r.Answers = answers;
                    r.Seq = ++_seq;
                    _results[(r.AzmonId, r.PicId)] = r;
                    inserted++;
                }
                results.Add(new { success = ok, barcode = ok ? dav : r.Dav, azmon_id = r.AzmonId, pic_id = r.PicId });
            }
            Send(ctx, 200, new
            {
                message = $"{inserted} of {items.Count} stored",
                insertedCount = inserted,
                totalReceived = items.Count,
                failedCount = items.Count - inserted,
                results
            });
        }

        static void InsertPic(HttpListenerContext ctx)
        {
            var parts = ParseMultipart(ctx);
            long azmonId = long.TryParse(PartText(parts, "azmon_id"), out var a) ? a : 0;
            int dav = int.TryParse(PartText(parts, "dav"), out var d) ? d : 0;
            string ext = PartText(parts, "ext") ?? "";
            if (azmonId <= 0 || dav <= 0)
                throw new BadRequest("azmon_id and dav are required");
            if (!parts.TryGetValue("photo", out var photo) || photo.Length == 0)
                throw new BadRequest("photo is required");
            Directory.CreateDirectory(_photoFolder);
            string file = Path.Combine(_photoFolder, $"photo_{azmonId}_{dav}.{ext}");
            File.WriteAllBytes(file, photo);
            _photos[(azmonId, dav)] = file;
            Send(ctx, 200, new { success = true, message = "عکس ذخیره شد", id = (int)++_photoId, size = photo.Length });
        }

        static void MissingData(HttpListenerContext ctx, JsonElement body)
        {
            int azmonId = Int(body, "azmonId"), hozeId = Int(body, "hozeId");
            if (!_data.Zones.Any(z => z.HozeId == hozeId))
            {
                Send(ctx, 404, new { error = "حوزه یافت نشد" });
                return;
            }
            var missing = Candidates(hozeId, azmonId).Select(c => c.Dav)
                .Where(dav => !_results.Values.Any(r => r.AzmonId == azmonId && r.Dav == dav))
                .OrderBy(dav => dav).ToList();
            Send(ctx, 200, new { ok = true, missingDavs = missing });
        }

        static void ServeSetup(HttpListenerContext ctx, string relative)
        {
            string? file = _setupFolder == null ? null : Path.Combine(_setupFolder, relative);
            if (file == null || !File.Exists(file))
            {
                Send(ctx, 404, new { error = "not found" });
                return;
            }
            byte[] bytes = File.ReadAllBytes(file);
            var resp = ctx.Response;
            resp.ContentType = "application/octet-stream";
            resp.ContentLength64 = bytes.Length;
            if (ctx.Request.HttpMethod == "GET")
                resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }

        // ---- helpers ----

        static IEnumerable<Candidate> Candidates(int hozeId, int azmonId) =>
            _data.Zones.Where(z => z.HozeId == hozeId).SelectMany(z => z.Candidates).Where(c => c.AzmonId == azmonId);

        static StoredResult? Latest(long azmonId, int dav) =>
            _results.Values.Where(r => r.AzmonId == azmonId && r.Dav == dav).OrderByDescending(r => r.Seq).FirstOrDefault();

        static JsonElement Body(HttpListenerContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            try { return JsonDocument.Parse(reader.ReadToEnd()).RootElement.Clone(); }
            catch (JsonException) { throw new BadRequest("body is not valid JSON"); }
        }

        static JsonElement Field(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v))
                throw new BadRequest(name + " is required");
            return v;
        }

        static int Int(JsonElement obj, string name) =>
            Field(obj, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out int i) ? i : throw new BadRequest(name + " must be an integer");

        static long Long(JsonElement obj, string name) =>
            Field(obj, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out long l) ? l : throw new BadRequest(name + " must be an integer");

        static string? Str(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
                return null;
            return v.ValueKind == JsonValueKind.String ? v.GetString() : throw new BadRequest(name + " must be a string");
        }

        static int QueryInt(HttpListenerContext ctx, string name)
        {
            string? s = ctx.Request.QueryString[name];
            if (s == null) return 0;
            return int.TryParse(s, out int i) ? i : throw new BadRequest(name + " must be an integer");
        }

        static void Send(HttpListenerContext ctx, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            if (ctx.Request.HttpMethod != "HEAD")
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static string Sha256Hex(string text)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        // multipart/form-data as .NET's MultipartFormDataContent writes it; bytes kept as Latin-1 chars one to one
        static Dictionary<string, byte[]> ParseMultipart(HttpListenerContext ctx)
        {
            var type = System.Text.RegularExpressions.Regex.Match(ctx.Request.ContentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!type.Success)
                throw new BadRequest("multipart/form-data with a boundary is expected");
            var latin1 = Encoding.GetEncoding(28591);
            var ms = new MemoryStream();
            ctx.Request.InputStream.CopyTo(ms);
            string body = latin1.GetString(ms.ToArray());
            var parts = new Dictionary<string, byte[]>();
            foreach (string part in body.Split(new[] { "--" + type.Groups[1].Value }, StringSplitOptions.None))
            {
                int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headEnd < 0) continue;
                var name = System.Text.RegularExpressions.Regex.Match(part.Substring(0, headEnd), "(?i)content-disposition:[^\r\n]*;\\s*name=\"?([^\";\r\n]+)\"?");
                if (!name.Success) continue;
                string content = part.Substring(headEnd + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                parts[name.Groups[1].Value] = latin1.GetBytes(content);
            }
            return parts;
        }

        static string? PartText(Dictionary<string, byte[]> parts, string name) =>
            parts.TryGetValue(name, out var b) ? Encoding.UTF8.GetString(b).Trim() : null;
    }
}
