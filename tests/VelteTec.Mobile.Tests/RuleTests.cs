/*
 * Checks the app's rules at their edges: server refusals of queued offline changes, backoff after
 * a transport failure, completion hints, pt-BR amount parsing, retrying a failed history page,
 * error bodies that are not JSON, and the value converters and sync labels. Some tests drive
 * screens by command. Others call services, view models or app resources directly to see state the
 * screen does not show.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Maui.Controls;
using VelteTec.Mobile.Data;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.Services;
using VelteTec.Mobile.ViewModels;
using VelteTec.Stubs.Device;
using Xunit;

namespace VelteTec.Mobile.Tests;

public class RuleTests : AppTest
{
    [Theory]
    [InlineData(1002, "tap A caminho", "expenses", "A OS foi alterada.")]
    [InlineData(1001, "type O que aconteceu no atendimento? = x|tap Adicionar observação", "complete", "Inicie o atendimento antes de registrar evidências.")]
    public void Queued_change_the_server_refuses_ends_failed_with_its_message(int number, string steps, string serverChange, string message)
    {
        SignIn();
        // Steps pack several commands into one string separated by '|'. They run offline, so the
        // change waits in the queue.
        Run(["offline", $"tap OS #{number}", .. steps.Split('|'), "back"]);
        // The server then changes under the queued item. An expense changes order 1002, which
        // refuses the status change. Completing order 1001 refuses the queued observation with the
        // start-first message.
        Call<WorkOrderDetail>($"/work-orders/{Id(number)}/{serverChange}", serverChange == "complete"
            ? new VersionRequest(ServerOrder(number).Version)
            : new ExpenseRequest("Fuel", 10m, DateOnly.FromDateTime(DateTime.Now), null));

        var screen = Run("online", "tap Ver fila", "tap Tentar de novo");
        Assert.Contains("Label: 1 item falhou na sincronização", screen);
        Assert.Contains($"Label: Falhou\nLabel: {message}", screen);
    }

    [Fact]
    public void Push_that_fails_in_transport_backs_off_until_a_manual_sync()
    {
        SignIn();
        Run("offline", "tap OS #1002", "tap A caminho", "online");
        // The API is stopped after going online, so the push fails in transport instead of being
        // refused.
        StopApi();
        var (sync, store) = (Service<SyncEngine>(), Service<LocalStore>());

        Await(() => sync.SynchronizeAsync(false));
        var row = Assert.Single(Await(() => store.ListQueueAsync()));
        // A first transport failure counts one attempt and leaves the item Pending, with its next
        // try moved into the future.
        Assert.Equal(("Pending", 1, "Sem rede. A fila tenta de novo."), (row.Status, row.Attempts, row.Error));
        Assert.True(row.NextAttemptAt > DateTime.UtcNow);

        Await(() => sync.SynchronizeAsync(false));
        // A plain sync before NextAttemptAt leaves the item alone; passing true forces a try and
        // counts a second attempt.
        Assert.Equal(1, Assert.Single(Await(() => store.ListQueueAsync())).Attempts);
        Await(() => sync.SynchronizeAsync(true));
        Assert.Equal(2, Assert.Single(Await(() => store.ListQueueAsync())).Attempts);
    }

    [Theory]
    [InlineData("", "Comece o atendimento antes de finalizar.")]
    [InlineData("tap A caminho|tap Iniciar", "Registre uma foto, observação ou assinatura.")]
    public void Completing_too_early_gives_a_hint(string steps, string hint)
    {
        SignIn();
        // An empty step string yields no commands, so the order stays unstarted; after starting,
        // completing with no evidence gives the second hint.
        Run(["tap OS #1002", .. steps.Split('|', StringSplitOptions.RemoveEmptyEntries)]);
        var vm = (DetailViewModel)Host.CurrentPage!.BindingContext;
        vm.CompleteCommand.Execute(null);
        Assert.Equal(hint, vm.ActionHint);
    }

    [Theory]
    [InlineData("abc", null)]
    [InlineData("1.234,56", "1234.56")]
    [InlineData("15.50", "15.50")]
    public void Expense_amount_is_read_as_pt_BR(string typed, string? sent)
    {
        SignIn();
        // "1.234,56" must arrive as 1234.56 and "15.50" as 15.50, while "abc" is rejected with the
        // amount message.
        var screen = Run("tap OS #1002", "tap Despesas", $"type Valor (ex.: 15,50) = {typed}", "tap Salvar");
        if (sent is null)
            Assert.Contains("Informe um valor maior que zero.", screen);
        else
            Assert.Equal(decimal.Parse(sent, CultureInfo.InvariantCulture), Assert.Single(ServerOrder(1002).Expenses!).Amount);
    }

    [Fact]
    public void History_page_that_failed_offline_is_asked_again()
    {
        SignIn();
        Run("tap Histórico", "offline");
        var screen = Run("tap Carregar mais");
        Assert.Contains("Sem rede. Conecte-se e tente de novo.", screen);
        // The failed page keeps the first 10 cards shown; once back online, Carregar mais requests
        // that page again and reaches 12.
        Assert.Equal(10, Cards(screen).Count);
        var cards = Cards(Run("online", "tap Carregar mais"));
        Assert.Equal(12, cards.Distinct().Count());
    }

    [Fact]
    public void Error_without_a_json_body_still_shows_its_message()
    {
        SignIn();
        using var gateway = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // Every request to this server gets a 502 with an HTML body, and the app is restarted
        // pointing at it.
        gateway.Run(c => { c.Response.StatusCode = 502; return c.Response.WriteAsync("<html>Bad Gateway</html>"); });
        gateway.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("VELTETEC_API_URL", gateway.Urls.First());
        Host = DeviceHost.Start(Dir);

        Assert.Contains("Falha na comunicação.", Run("tap Histórico"));
        Run("back", "tap Sair");
        Assert.Contains("E-mail ou senha inválidos.", SignIn());
    }

    /// <summary>
    /// Only Status and Priority are varied; the other fields just fill the constructor.
    /// </summary>
    static readonly WorkOrderDetail Detail = new(Guid.Empty, 1, Guid.Empty, "c", null, null, Guid.Empty, null, null, null, null,
        "Normal", "EmAtendimento", null, null, null, default, null, null, 1, []);

    static WorkOrderListItem Item(string status, string priority) => new(Guid.Empty, 1, "c", status, priority, null, null, null, null, null);

    /// <summary>
    /// Takes the converter from the app's resources by key, so the converters are tested as
    /// registered.
    /// </summary>
    static object Convert(string key, object? value, string? parameter = null) =>
        ((IValueConverter)Application.Current!.Resources[key]).Convert(value, typeof(object), parameter, CultureInfo.CurrentCulture)!;

    [Theory]
    [InlineData(true, "EmAtendimento", "Normal", "Em atendimento", "StatusActive")]
    [InlineData(false, "Concluida", "Urgente", "Concluída", "StatusDone")]
    [InlineData(false, "Agendada", "Urgente", "Agendada", "StatusUrgent")]
    public void Status_converters_take_the_whole_order(bool detail, string status, string priority, string label, string colourKey)
    {
        // The detail and list-item records go through the same converters. An urgent scheduled
        // order gets the urgent colour, while a completed order gets the done colour even when
        // urgent.
        object order = detail ? Detail with { Status = status, Priority = priority } : Item(status, priority);
        Assert.Equal(label, Convert("StatusToLabel", order));
        Assert.Equal(Application.Current!.Resources[colourKey], Convert("StatusToColor", order));
    }

    /// <summary>
    /// invert flips the result: 0 with invert gives true, and a null count gives false.
    /// </summary>
    [Theory]
    [InlineData("CountToBool", 2, null, true)]
    [InlineData("CountToBool", 0, "invert", true)]
    [InlineData("CountToBool", null, null, false)]
    [InlineData("NullToBool", "x", null, true)]
    [InlineData("NullToBool", null, "invert", true)]
    public void Visibility_converters_follow_invert(string key, object? value, string? parameter, bool expected) =>
        Assert.Equal(expected, Convert(key, value, parameter));
}

/// <summary>
/// Needs no app or API, since the formatters are static.
/// </summary>
public class SyncLabelTests
{
    [Theory]
    [InlineData(0, 0, "Sincronizado")]
    [InlineData(1, 0, "1 item aguardando sincronização")]
    [InlineData(3, 0, "3 itens aguardando sincronização")]
    [InlineData(3, 1, "1 item falhou na sincronização")]
    [InlineData(0, 2, "2 itens falharam na sincronização")]
    public void Summary_puts_failures_first(int pending, int failed, string expected) =>
        Assert.Equal(expected, SyncViewModel.FormatSummary(pending, failed));

    /// <summary>
    /// Unknown types and statuses are shown exactly as given.
    /// </summary>
    [Theory]
    [InlineData("AddSignature", "Failed", "Assinatura", "Falhou")]
    [InlineData("NewType", "Odd", "NewType", "Odd")]
    public void Queue_labels_fall_back_to_the_raw_value(string type, string status, string typeLabel, string statusLabel) =>
        Assert.Equal((typeLabel, statusLabel), (SyncViewModel.TypeLabel(type), SyncViewModel.StatusLabel(status)));
}
