/*
 * Drives whole technician flows through text commands against the in-process API: sign-in, home
 * paging, a work order from en route to completed, conflicts, offline queueing, expenses, history,
 * agenda, sign-out and theme. Screens are checked by their rendered text, and results by reading
 * the server directly.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using VelteTec.Mobile.Messages;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.Services;
using VelteTec.Stubs.Device;
using Xunit;

namespace VelteTec.Mobile.Tests;

public class JobTests : AppTest
{
    [Fact]
    public void Start_opens_login_then_home_from_the_stored_session()
    {
        Assert.Contains("== Entrar ==", Run("show"));
        SignIn();
        // The tokens are not under these preference keys, yet the host restarted below still finds
        // the session.
        Assert.False(Preferences.Default.ContainsKey("veltetec.access") || Preferences.Default.ContainsKey("veltetec.refresh"));

        // A new host on the same folder acts as an app relaunch, so only what was persisted
        // carries over.
        Host = DeviceHost.Start(Dir);
        var screen = Run("show");
        Assert.Contains("== Hoje ==", screen);
        Assert.Contains("Olá, Carlos", screen);
        Assert.Contains("OS #1001", screen);
    }

    [Theory]
    [InlineData(Carlos, "tecnico123", false, "== Hoje ==", "Olá, Carlos")]
    [InlineData("", "", false, "== Entrar ==", "Informe e-mail e senha.")]
    [InlineData(Carlos, "tecnico123", true, "== Entrar ==", "Conecte-se uma vez para entrar.")]
    [InlineData(Carlos, "errada", false, "== Entrar ==", "E-mail ou senha inválidos.")]
    [InlineData("gestor@veltetec.example", "gestor123", false, "== Entrar ==", "Use o painel web para gestão. Este app é só do Technician.")]
    public void Sign_in(string email, string password, bool offline, string title, string text)
    {
        if (offline) Run("offline");
        var screen = Run($"type E-mail = {email}", $"type Senha = {password}", "tap Entrar");
        Assert.Contains(title, screen);
        Assert.Contains(text, screen);
        // Only the successful row may leave a session; this includes offline sign-in with valid
        // credentials, which must not create one.
        Assert.Equal(title == "== Hoje ==", Service<SessionStore>().HasSession);
    }

    [Fact]
    public void Home_shows_greeting_the_order_in_progress_and_pages_of_ten()
    {
        var screen = SignIn();
        Assert.Contains("Olá, Carlos", screen);
        // Screen nests a tapped element's labels two spaces under its [Tap] line.
        Assert.Contains("[Tap] OS #1001\n  Label: OS #1001\n  Label: Em atendimento", screen);
        // Cards are counted only after the Hoje label, so the in-progress card above it is
        // excluded. The first page has 10, and Carregar mais brings the distinct total to 12.
        Assert.Equal(10, Cards(screen, "Label: Hoje").Count);
        Assert.Equal(12, Cards(Run("tap Carregar mais"), "Label: Hoje").Distinct().Count());
        Assert.Contains("== OS #1001 ==", Run("tap Voltar à OS"));
    }

    [Fact]
    public void Work_order_runs_from_en_route_to_completed_on_the_server()
    {
        var photo = Path.Combine(Dir, "photo.jpg");
        // The camera stub hands back the path from the last `file` command only once, which is why
        // `file` is repeated before the signature.
        File.WriteAllBytes(photo, [1, 2, 3, 4]);
        SignIn();
        var screen = Run("tap OS #1003", "tap A caminho", "tap Iniciar",
            "type O que aconteceu no atendimento? = Troca do filtro", "tap Adicionar observação",
            $"file {photo}", "tap Adicionar foto",
            "type Nome do assinante = João", $"file {photo}", "tap Coletar assinatura",
            "tap Finalizar OS");
        Assert.Contains("== Hoje ==", screen);

        var order = ServerOrder(1003);
        Assert.Equal("Concluida", order.Status);
        Assert.Equal("Troca do filtro", Assert.Single(order.Observations!).Text);
        Assert.Equal([1, 2, 3, 4], Call<byte[]>(Assert.Single(order.Photos!).Url));
        Assert.Equal("João", order.Signature!.SignerName);
    }

    [Fact]
    public void Work_order_changed_on_the_server_meanwhile_shows_the_conflict()
    {
        SignIn();
        Run("tap OS #1003");
        // An expense added through the API changes the order on the server, so the app's next
        // status change is refused as a conflict.
        Call<WorkOrderDetail>($"/work-orders/{Id(1003)}/expenses", new ExpenseRequest("Fuel", 10m, DateOnly.FromDateTime(DateTime.Now), null));
        Assert.Contains("A OS foi alterada. Sincronize e tente de novo.", Run("tap A caminho"));
    }

    [Fact]
    public void Offline_changes_are_queued_and_pushed_once()
    {
        SignIn();
        var screen = Run("offline", "tap OS #1002", "tap A caminho", "tap Iniciar",
            "type O que aconteceu no atendimento? = Sem energia", "tap Adicionar observação");
        Assert.Contains("Label: Em atendimento", screen);
        Assert.Contains("Label: Sem energia", screen);

        screen = Run("back", "tap Ver fila");
        // Three items wait in the queue: en route, start and the observation. Splitting yields one
        // piece more than the number of matches.
        Assert.Equal(3, screen.Split("Label: Aguardando").Length - 1);
        Assert.Contains("== Sincronização ==\nLabel: Sincronizado\n", Run("online", "tap Tentar de novo"));
        // The second retry plus the single observation on the server show that the push ran only
        // once.
        Run("tap Tentar de novo");

        var order = ServerOrder(1002);
        Assert.Equal("EmAtendimento", order.Status);
        Assert.Equal("Sem energia", Assert.Single(order.Observations!).Text);
    }

    [Fact]
    public void Expense_checks_the_amount_and_saves()
    {
        SignIn();
        var screen = Run("tap OS #1002", "tap Despesas", "type Valor (ex.: 15,50) = 0", "tap Salvar");
        Assert.Contains("Informe um valor maior que zero.", screen);

        screen = Run("pick Categoria = Combustível", "type Valor (ex.: 15,50) = 15,50", "tap Salvar");
        Assert.Contains("== OS #1002 ==", screen);
        var expense = Assert.Single(ServerOrder(1002).Expenses!);
        // The Portuguese category label is sent as Fuel, and "15,50" is read with a decimal comma.
        Assert.Equal(("Fuel", 15.50m), (expense.Category, expense.Amount));
    }

    [Fact]
    public void History_lists_finished_orders_in_pages_and_opens_one()
    {
        SignIn();
        Assert.Equal(10, Cards(Run("tap Histórico")).Count);
        var cards = Cards(Run("tap Carregar mais"));
        Assert.Equal(12, cards.Distinct().Count());
        Assert.Contains($"== OS #{cards[0]} ==", Run($"tap OS #{cards[0]}"));
    }

    [Fact]
    public void Agenda_lists_scheduled_orders_and_opens_one()
    {
        SignIn();
        var cards = Cards(Run("tap Agenda"));
        Assert.Equal(15, cards.Distinct().Count());
        Assert.Contains("== OS #1013 ==", Run("tap OS #1013"));
    }

    [Fact]
    public void Sign_out_then_another_technician_sees_only_own_orders()
    {
        SignIn();
        Assert.Contains("== Entrar ==", Run("tap Sair"));
        var screen = SignIn(Marina);
        Assert.Contains("Olá, Marina", screen);
        // Order() sorts the cards so the check does not depend on list order.
        Assert.Equal([1029, 1030], Cards(screen, "Label: Hoje").Order());
    }

    [Fact]
    public void Theme_change_sends_dark_mode_message()
    {
        bool? dark = null;
        Service<IMessenger>().Register<DarkModeChangedMessage>(this, (_, m) => dark = m.Value);
        // The handler is unregistered before the assert, so the message must arrive while
        // UserAppTheme is being set.
        try { Application.Current!.UserAppTheme = AppTheme.Dark; }
        finally { Service<IMessenger>().Unregister<DarkModeChangedMessage>(this); }
        Assert.True(dark);
    }
}

/// <summary>
/// Access tokens last one second, so the 1.5 s sleeps let a token expire before the next request.
/// </summary>
public class TokenTests() : AppTest(accessTokenSeconds: 1)
{
    [Fact]
    public void Expired_token_is_renewed_once_and_a_refused_refresh_ends_the_session()
    {
        SignIn();
        var session = Service<SessionStore>();
        var refresh = session.RefreshToken;
        Thread.Sleep(1500);
        Assert.Equal(10, Cards(Run("tap Histórico")).Count);
        Assert.NotEqual(refresh, session.RefreshToken);

        // With a refresh token the server refuses, the renewal fails and the app must drop the
        // session.
        session.RefreshToken = "bogus";
        Thread.Sleep(1500);
        Assert.Contains("Sessão expirada. Entre novamente.", Run("tap Carregar mais"));
        Assert.False(session.HasSession);
    }
}
