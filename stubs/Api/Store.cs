// Stand-in for the backend API: state in memory (and in a JSON file when a path is given), seed, tokens and the change rules.
using System.Text.Json;
using VelteTec.Mobile.Models;
using Op = VelteTec.Mobile.Models.SyncOperationTypes;

namespace VelteTec.Stubs.Api;

public sealed record User(Guid Id, string Email, string Password, string Name, string[] Roles);
public sealed record Upload(byte[] Data, string FileName, string ContentType);
public sealed record Outcome(int Status, WorkOrderDetail? Order = null, string? Error = null);
sealed record SeedData(List<User> Users, List<SeedCustomer> Customers, List<SeedOrder> WorkOrders);
sealed record SeedCustomer(string Name, string? Phone, string? Whatsapp, string Address);
sealed record SeedOrder(int No, int Cust, string Desc, string Prio, string Status, int? Day, TimeOnly? Time, string? Tech, string? Notes, string? Obs);
sealed record SignerPayload(string? SignerName);
sealed record Token(User User, DateTime Expires);
sealed record Saved(Dictionary<Guid, WorkOrderDetail> Orders, Dictionary<Guid, long> Changed, Dictionary<string, Token> Access,
    Dictionary<string, User> Refresh, Dictionary<Guid, Upload> Files, HashSet<string> SeenOps, long Counter);

public sealed class Store
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
    static readonly string[] Pending = ["Aberta", "Agendada", "Reagendada"], ExpenseOpen = [.. Pending, "ACaminho", "EmAtendimento"];
    readonly object gate = new();
    readonly List<User> users;
    readonly Dictionary<Guid, WorkOrderDetail> orders = [];
    readonly Dictionary<Guid, long> changed = [];
    readonly Dictionary<string, Token> access = [];
    readonly Dictionary<string, User> refresh = [];
    readonly Dictionary<Guid, Upload> files = [];
    readonly HashSet<string> seenOps = [];
    readonly int accessSeconds;
    readonly string? statePath;
    long counter;

    /// <summary>With a statePath, the state is loaded from that file when it exists (else seeded) and written to it after each change.</summary>
    public Store(string seedPath, int accessTokenSeconds, string? statePath = null)
    {
        (accessSeconds, this.statePath) = (accessTokenSeconds, statePath);
        var seed = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(seedPath), Json)!;
        users = seed.Users;
        if (File.Exists(statePath))
        {
            var st = JsonSerializer.Deserialize<Saved>(File.ReadAllText(statePath), Json)!;
            (orders, changed, access, refresh, files, seenOps, counter) = (st.Orders, st.Changed, st.Access, st.Refresh, st.Files, st.SeenOps, st.Counter);
            return;
        }
        var manager = users.First(u => u.Roles.Contains("Manager")).Name;
        var today = DateOnly.FromDateTime(DateTime.Now);
        foreach (var w in seed.WorkOrders)
        {
            var (cu, tech) = (seed.Customers[w.Cust], users.FirstOrDefault(u => u.Email.StartsWith(w.Tech + "@")));
            DateOnly? date = w.Day is int d ? today.AddDays(d) : null;
            var at = (date ?? today).ToDateTime(w.Time ?? new(9, 0));
            DateTime? started = w.Status == "EmAtendimento" ? DateTime.Now.AddMinutes(-40) : w.Status == "Concluida" ? at : null;
            List<ObservationItem> obs = w.Obs is null ? [] : [new(Guid.NewGuid(), w.Obs, (started ?? at).AddMinutes(10), tech?.Name ?? "")];
            var id = new Guid($"00000003-0000-0000-0000-{w.No:D12}");
            orders[id] = new(id, w.No, new($"00000001-0000-0000-0000-{w.Cust + 1:D12}"), cu.Name, cu.Phone, cu.Whatsapp,
                new($"00000002-0000-0000-0000-{w.Cust + 1:D12}"), cu.Address, tech?.Id, tech?.Name, w.Desc, w.Prio, w.Status, date, w.Time,
                w.Notes, at.AddDays(-3), started, w.Status is "Concluida" or "Cancelada" ? at.AddMinutes(90) : null, 1,
                [new("Criada", at.AddDays(-3), manager, ""), .. obs.Select(o => new WorkOrderEventItem("Observação", o.CreatedAt, o.UserName, ""))],
                obs, [], [], null);
            changed[id] = ++counter;
        }
    }

    T Locked<T>(Func<T> f) { lock (gate) return f(); }

    void Save()
    {
        if (statePath is not null)
            File.WriteAllText(statePath, JsonSerializer.Serialize(new Saved(orders, changed, access, refresh, files, seenOps, counter), Json));
    }

    public AuthResponse? Login(string? email, string? password) => Locked(() =>
        users.FirstOrDefault(u => u.Email.Equals(email?.Trim(), StringComparison.OrdinalIgnoreCase) && u.Password == password) is { } u ? Issue(u) : null);

    public AuthResponse? Refresh(string? token) => Locked(() => token is not null && refresh.Remove(token, out var u) ? Issue(u) : null);

    public User? Authenticate(string token) => Locked(() => access.TryGetValue(token, out var e) && e.Expires > DateTime.UtcNow ? e.User : null);

    AuthResponse Issue(User u)
    {
        var (a, r) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        access[a] = new(u, DateTime.UtcNow.AddSeconds(accessSeconds));
        refresh[r] = u;
        Save();
        return new(a, r, new(u.Id, u.Name, u.Email, u.Roles));
    }

    List<WorkOrderDetail> Mine(User u) => orders.Values.Where(o => o.TechnicianId == u.Id).OrderBy(o => o.Number).ToList();

    public Outcome Get(User u, Guid id) => Locked(() => orders.TryGetValue(id, out var o) && o.TechnicianId == u.Id ? new Outcome(200, o) : NotFound);

    public PagedResult<WorkOrderListItem> History(User u, int page, int size) => Locked(() =>
    {
        var all = Mine(u).Where(o => o.Status is "Concluida" or "Cancelada").OrderByDescending(o => o.CompletedAt).ThenByDescending(o => o.ScheduledDate).ToList();
        size = Math.Clamp(size, 1, 100);
        return new PagedResult<WorkOrderListItem>(all.Skip((Math.Max(1, page) - 1) * size).Take(size).Select(WorkOrderListItem.From).ToList(), all.Count);
    });

    public AgendaResponse Agenda(User u) => Locked(() => new AgendaResponse(Mine(u)
        .Where(o => o.ScheduledDate >= DateOnly.FromDateTime(DateTime.Now)).OrderBy(o => o.ScheduledDate).ThenBy(o => o.ScheduledTime)
        .Select(o => new AgendaItem(o.Id, o.Number, o.TechnicianId, o.TechnicianName, o.ScheduledDate, o.ScheduledTime, o.Status, o.CustomerName)).ToList()));

    public Upload? GetFile(Guid id) => Locked(() => files.GetValueOrDefault(id));

    public PullResponse Pull(User u, string? since) => Locked(() => new PullResponse(
        Mine(u).Where(o => changed[o.Id] > (long.TryParse(since, out var n) ? n : -1)).ToList(), [], [], counter.ToString()));

    // Every change goes through Apply; the endpoints and /sync/push share the methods below.
    static Outcome Fail(int status, string message) => new(status, null, message);
    static readonly Outcome NotFound = Fail(404, "OS não encontrada.");
    static Outcome? Evidence(WorkOrderDetail o, Upload? f, bool needFile) =>
        o.Status != "EmAtendimento" ? Fail(422, "Inicie o atendimento antes de registrar evidências.")
        : needFile && f is null ? Fail(400, "Envie um arquivo.") : null;

    Outcome Apply(User u, Guid id, string? operationId, Func<WorkOrderDetail, Outcome?> check,
        Func<WorkOrderDetail, DateTime, WorkOrderDetail> change, string eventType, string metadata = "") => Locked(() =>
    {
        var key = Guid.TryParse(operationId, out var g) ? g.ToString() : string.IsNullOrWhiteSpace(operationId) ? null : operationId;
        if (!orders.TryGetValue(id, out var o) || o.TechnicianId != u.Id) return NotFound;
        if (key is not null && seenOps.Contains(key)) return new(200, o);
        if (check(o) is { } fail) return fail;
        var now = DateTime.Now;
        o = change(o, now) with { Version = o.Version + 1, Events = [.. o.Events, new(eventType, now, u.Name, metadata)] };
        (orders[id], changed[id]) = (o, ++counter);
        if (key is not null) seenOps.Add(key);
        Save();
        return new Outcome(200, o);
    });

    /// <summary>step is SyncOperationTypes.EnRouteWorkOrder, StartWorkOrder or CompleteWorkOrder.</summary>
    public Outcome Step(User u, Guid id, string step, int? version, string? operationId)
    {
        var (from, to, type) = step switch
        {
            Op.EnRouteWorkOrder => (Pending, "ACaminho", "A caminho"),
            Op.StartWorkOrder => (new[] { "ACaminho" }, "EmAtendimento", "Iniciada"),
            _ => (new[] { "EmAtendimento" }, "Concluida", "Concluída"),
        };
        return Apply(u, id, operationId,
            o => version is null ? Fail(400, "Informe a versão da OS.")
                : o.Version != version ? Fail(409, "A OS foi alterada.")
                : !from.Contains(o.Status) ? Fail(422, $"A ação não é permitida no status atual ({o.Status}).")
                : to == "Concluida" && o.Observations is not { Count: > 0 } && o.Photos is not { Count: > 0 } && o.Signature is null
                    ? Fail(422, "Registre uma foto, observação ou assinatura.") : null,
            (o, now) => o with
            {
                Status = to,
                StartedAt = to == "EmAtendimento" ? now : o.StartedAt,
                CompletedAt = to == "Concluida" ? now : o.CompletedAt,
            }, type);
    }

    public Outcome AddObservation(User u, Guid id, ObservationRequest? r, string? operationId)
    {
        var text = r?.Text?.Trim() ?? "";
        return Apply(u, id, operationId, o => Evidence(o, null, false) ?? (text == "" ? Fail(422, "Escreva a observação.") : null),
            (o, now) => o with { Observations = [.. o.Observations ?? [], new(Guid.NewGuid(), text, now, u.Name)] }, "Observação");
    }

    public Outcome AddPhoto(User u, Guid id, Upload? f, string? operationId) => Apply(u, id, operationId, o => Evidence(o, f, true),
        (o, now) => { var fid = Save(f!); return o with { Photos = [.. o.Photos ?? [], new(Guid.NewGuid(), fid, $"/files/{fid}", now)] }; },
        "Foto", f?.FileName ?? "");

    public Outcome AddSignature(User u, Guid id, Upload? f, string? signerName, string? operationId)
    {
        var name = string.IsNullOrWhiteSpace(signerName) ? null : signerName.Trim();
        return Apply(u, id, operationId, o => Evidence(o, f, true),
            (o, now) => { var fid = Save(f!); return o with { Signature = new(Guid.NewGuid(), fid, $"/files/{fid}", name, now) }; },
            "Assinatura", name ?? "");
    }

    public Outcome AddExpense(User u, Guid id, ExpenseRequest? r, string? operationId) => Apply(u, id, operationId,
        o => !ExpenseOpen.Contains(o.Status) ? Fail(422, $"Não é possível lançar despesas no status atual ({o.Status}).")
            : string.IsNullOrWhiteSpace(r?.Category) ? Fail(422, "Informe a categoria da despesa.")
            : r.Amount <= 0 ? Fail(422, "Informe um valor maior que zero.") : null,
        (o, now) => o with { Expenses = [.. o.Expenses ?? [], new(Guid.NewGuid(), r!.Category, r.Amount, r.Date, r.Notes, null)] },
        "Despesa", $"{r?.Category} {r?.Amount}");

    Guid Save(Upload f) { var fid = Guid.NewGuid(); files[fid] = f; return fid; }

    public PushResponse Push(User u, PushRequest r) => new(r.Operations.Select(op =>
    {
        Outcome o;
        try { o = PushOne(u, op, op.OperationId.ToString()); }
        catch (Exception e) when (e is JsonException or FormatException) { o = Fail(400, "Operação inválida."); }
        return new PushItemResult(op.OperationId, o.Status, o.Status == 200 ? "OK" : o.Error!, o.Status is not (200 or 409));
    }).ToList());

    Outcome PushOne(User u, SyncOperationItem op, string k) => op.Type switch
    {
        Op.EnRouteWorkOrder or Op.StartWorkOrder or Op.CompleteWorkOrder => Step(u, op.WorkOrderId, op.Type, P<VersionRequest>(op)?.Version, k),
        Op.AddObservation => AddObservation(u, op.WorkOrderId, P<ObservationRequest>(op), k),
        Op.AddExpense => AddExpense(u, op.WorkOrderId, P<ExpenseRequest>(op), k),
        Op.AddPhoto => AddPhoto(u, op.WorkOrderId, FileOf(op), k),
        Op.AddSignature => AddSignature(u, op.WorkOrderId, FileOf(op), P<SignerPayload>(op)?.SignerName, k),
        _ => Fail(400, "Tipo de operação desconhecido."),
    };

    static T? P<T>(SyncOperationItem op) => op.Payload is JsonElement { ValueKind: JsonValueKind.Object } e ? e.Deserialize<T>(Json) : default;

    static Upload? FileOf(SyncOperationItem op) => string.IsNullOrEmpty(op.FileBase64) ? null
        : new(Convert.FromBase64String(op.FileBase64), op.FileName ?? "arquivo", op.ContentType ?? "application/octet-stream");
}
