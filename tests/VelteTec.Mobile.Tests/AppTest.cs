/*
 * Base for the app's UI tests. Each test starts the API in process on a free loopback port, passes
 * its URL to the app through a process-wide environment variable, and starts a DeviceHost on a new
 * temp folder. Tests then drive the app with text commands, and Call and ServerOrder check the
 * server as a separate HTTP client. Test parallelization is turned off for the assembly.
 */
extern alias api;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using VelteTec.Mobile.Models;
using VelteTec.Mobile.Services;
using VelteTec.Stubs.Device;
using Xunit;
using ApiServer = api::VelteTec.Stubs.Api.ApiServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelteTec.Mobile.Tests;

/// <summary>Per test: a fresh API on a free port, a fresh device folder and the app started on it.</summary>
public abstract class AppTest : IDisposable
{
    protected const string Carlos = "carlos@veltetec.example", Marina = "marina@veltetec.example";
    protected readonly WebApplication Api;
    protected readonly string Url, Dir;
    protected DeviceHost Host;
    bool stopped;

    protected AppTest(int accessTokenSeconds = 3600)
    {
        // Port 0 lets the OS choose the port, and Url reads the bound address back after the
        // start. TokenTests passes 1 to get one-second access tokens.
        Api = ApiServer.Build(["--urls", "http://127.0.0.1:0", "--AccessTokenSeconds", accessTokenSeconds.ToString()]);
        Api.StartAsync().GetAwaiter().GetResult();
        Url = Api.Urls.First();
        Environment.SetEnvironmentVariable("VELTETEC_API_URL", Url);
        Dir = Directory.CreateTempSubdirectory("veltetec-test-").FullName;
        Host = DeviceHost.Start(Dir);
    }

    public void Dispose()
    {
        Host.Dispose();
        StopApi();
        Api.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// The stopped flag lets a test stop the API early while Dispose still calls this afterwards.
    /// </summary>
    protected void StopApi()
    {
        if (!stopped) Api.StopAsync().GetAwaiter().GetResult();
        stopped = true;
    }

    /// <summary>Runs the commands in order and returns the last screen; a command that found nothing to act on fails the test.</summary>
    protected string Run(params string[] commands)
    {
        var screen = "";
        foreach (var command in commands)
        {
            screen = Host.Run(command);
            // Every intermediate screen is checked, not just the last one. A [device] message
            // means a command matched nothing or the app failed, and the assertion shows the
            // command and its screen.
            Assert.False(Regex.IsMatch(screen, @"\[device\] (nothing to tap|no field|no picker|no item|no file|error|still busy)"), $"> {command}\n{screen}");
        }
        return screen;
    }

    protected string SignIn(string email = Carlos, string password = "tecnico123") =>
        Run($"type E-mail = {email}", $"type Senha = {password}", "tap Entrar");

    protected T Service<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>
    /// Number 1003 gives 00000003-0000-0000-0000-000000001003, because D12 pads it to twelve
    /// digits.
    /// </summary>
    protected static Guid Id(int number) => new($"00000003-0000-0000-0000-{number:D12}");

    /// <summary>Work-order cards on the screen (after `after` when given), by number.</summary>
    protected static List<int> Cards(string screen, string? after = null) =>
        Regex.Matches(after is null ? screen : screen[screen.IndexOf(after)..], @"^\[Tap\] OS #(\d+)$", RegexOptions.Multiline)
            .Select(m => int.Parse(m.Groups[1].Value)).ToList();

    /// <summary>Calls the API as the technician, the way another client would.</summary>
    protected T Call<T>(string path, object? body = null, string email = Carlos)
    {
        using var http = new HttpClient { BaseAddress = new Uri(Url) };
        // Logs in fresh on every call, independent of the app's own session.
        var login = http.PostAsJsonAsync("/auth/login", new LoginRequest(email, "tecnico123")).GetAwaiter().GetResult();
        var auth = login.Content.ReadFromJsonAsync<AuthResponse>(ApiClient.Json).GetAwaiter().GetResult()!;
        http.DefaultRequestHeaders.Authorization = new("Bearer", auth.AccessToken);
        var response = (body is null ? http.GetAsync(path) : http.PostAsJsonAsync(path, body, ApiClient.Json)).GetAwaiter().GetResult();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode}");
        // byte[] is read raw, such as a photo's bytes; any other T is parsed with the app's JSON
        // options.
        return typeof(T) == typeof(byte[])
            ? (T)(object)response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult()
            : response.Content.ReadFromJsonAsync<T>(ApiClient.Json).GetAwaiter().GetResult()!;
    }

    protected WorkOrderDetail ServerOrder(int number, string email = Carlos) => Call<WorkOrderDetail>($"/work-orders/{Id(number)}", null, email);

    /// <summary>
    /// Runs the work on the thread pool and blocks on it, so its continuations are not posted to
    /// the calling thread's context.
    /// </summary>
    protected static T Await<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    protected static void Await(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();
}
