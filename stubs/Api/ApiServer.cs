// Stand-in for the backend API: builds the app and maps the contract's endpoints.
using Microsoft.AspNetCore.Mvc;
using VelteTec.Mobile.Models;
using Op = VelteTec.Mobile.Models.SyncOperationTypes;

namespace VelteTec.Stubs.Api;

public static class ApiServer
{
    // Settings: urls (default http://127.0.0.1:5288), AccessTokenSeconds (3600), Seed (path), State (path of the JSON file that keeps the state across restarts; none: memory only). After StartAsync, app.Urls has the bound address.
    public static WebApplication Build(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(b.Configuration["urls"])) b.WebHost.UseUrls("http://127.0.0.1:5288");
        b.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var s = new Store(b.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"), b.Configuration.GetValue("AccessTokenSeconds", 3600), b.Configuration["State"]);
        var app = b.Build();

        app.Use(async (c, next) =>
        {
            var h = c.Request.Headers.Authorization.ToString();
            if (c.Request.Path.StartsWithSegments("/auth") || (c.Items["user"] = h.StartsWith("Bearer ") ? s.Authenticate(h[7..].Trim()) : null) is not null) await next();
            else await Err(401, "Sessão expirada ou inválida.").ExecuteAsync(c);
        });

        app.MapPost("/auth/login", (LoginRequest r) => s.Login(r.Email, r.Password) is { } a ? Results.Ok(a) : Err(401, "E-mail ou senha inválidos.", "invalid_credentials"));
        app.MapPost("/auth/refresh", (RefreshRequest r) => s.Refresh(r.RefreshToken) is { } a ? Results.Ok(a) : Err(401, "Sessão expirada. Entre novamente."));
        app.MapGet("/agenda", (HttpContext c) => s.Agenda(U(c)));
        app.MapGet("/files/{fileId:guid}", (Guid fileId) => s.GetFile(fileId) is { } f ? Results.File(f.Data, f.ContentType) : Err(404, "Arquivo não encontrado."));
        app.MapGet("/sync/pull", (HttpContext c, string? since) => s.Pull(U(c), since));
        app.MapPost("/sync/push", (HttpContext c, PushRequest r) => s.Push(U(c), r));

        var wo = app.MapGroup("/work-orders").DisableAntiforgery();
        wo.MapGet("/history", (HttpContext c, int? page, int? pageSize) => s.History(U(c), page ?? 1, pageSize ?? 10));
        wo.MapGet("/{id:guid}", (HttpContext c, Guid id) => R(s.Get(U(c), id)));
        foreach (var (path, step) in new[] { ("en-route", Op.EnRouteWorkOrder), ("start", Op.StartWorkOrder), ("complete", Op.CompleteWorkOrder) })
            wo.MapPost("/{id:guid}/" + path, (HttpContext c, Guid id, VersionRequest r) => R(s.Step(U(c), id, step, r.Version, null)));
        wo.MapPost("/{id:guid}/observations", (HttpContext c, Guid id, ObservationRequest r) => R(s.AddObservation(U(c), id, r, r.OperationId)));
        wo.MapPost("/{id:guid}/expenses", (HttpContext c, Guid id, ExpenseRequest r) => R(s.AddExpense(U(c), id, r, r.OperationId)));
        wo.MapPost("/{id:guid}/photos", async (HttpContext c, Guid id, IFormFile? file, [FromForm] string? operationId) =>
            R(s.AddPhoto(U(c), id, await Read(file), operationId)));
        wo.MapPost("/{id:guid}/signature", async (HttpContext c, Guid id, IFormFile? file, [FromForm] string? signerName, [FromForm] string? operationId) =>
            R(s.AddSignature(U(c), id, await Read(file), signerName, operationId)));
        return app;
    }

    static User U(HttpContext c) => (User)c.Items["user"]!;

    static IResult R(Outcome o) => o.Status == 200 ? Results.Ok(o.Order) : Err(o.Status, o.Error!);

    static IResult Err(int status, string message, string? code = null) => Results.Json(new ApiError(message, code ?? status switch
    {
        401 => "unauthorized", 404 => "not_found", 409 => "version_conflict", 422 => "invalid_operation", _ => "bad_request",
    }), statusCode: status);

    static async Task<Upload?> Read(IFormFile? f)
    {
        if (f is not { Length: > 0 }) return null;
        using var ms = new MemoryStream();
        await f.CopyToAsync(ms);
        return new(ms.ToArray(), f.FileName, string.IsNullOrEmpty(f.ContentType) ? "application/octet-stream" : f.ContentType);
    }
}
