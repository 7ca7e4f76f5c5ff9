using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Galsanor.License.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace Galsanor.License.Tests;

/// <summary>
/// Registers the library as a host application does, with a key-store file in a folder of its own. The
/// server's answer comes from the given function; with none, BaseAddress points at a closed loopback port.
/// </summary>
public sealed class TestHost : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("galsanor-").FullName;
    private readonly ServiceProvider _provider;

    public TestHost(Func<HttpResponseMessage>? answer = null,
                    Action<GalsanorLicenseOptions>? configure = null,
                    Action<IServiceCollection>? register = null)
    {
        ServiceCollection services = new();
        register?.Invoke(services);
        services.AddGalsanorLicense(options =>
        {
            options.BaseAddress = answer is null ? ClosedPort() : new Uri("http://licenze.test/");
            options.KeyStoreFilePath = StorePath;
            configure?.Invoke(options);
        });
        if (answer is not null)
        {
            services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(
                builder => builder.PrimaryHandler = new FakeServer(Requests, answer)));
        }
        _provider = services.BuildServiceProvider();
    }

    /// <summary>What follows an activation key's 64 characters: CAL digits at 68 ('4') and 75 ('8'), 48 CALs.</summary>
    public const string CalBlock = "0000400000080000";

    public string StorePath => Path.Combine(_folder, "licenze.json");

    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    public T? Find<T>() => _provider.GetService<T>();

    public static HttpResponseMessage Json(object body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body) };

    /// <summary>The date a key holds, as yyyy-MM-dd.</summary>
    public static string DateOf(string key) => $"{key[28..32]}-{key[34..36]}-{key[2..4]}";

    /// <summary>A key's first 60 characters followed by their digit sum, as the library writes it.</summary>
    public static string WithControlCode(string first60) =>
        first60 + first60.Where(char.IsDigit).Sum(c => c - '0').ToString("0000");

    /// <summary>A check key dated the given day.</summary>
    public static string KeyDated(DateTime date) =>
        WithControlCode($"00{date:dd}{new string('A', 24)}{date:yyyy}00{date:MM}{new string('A', 24)}");

    public void Dispose()
    {
        _provider.Dispose();
        Directory.Delete(_folder, true);
    }

    private static Uri ClosedPort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    private sealed class FakeServer(List<(HttpRequestMessage, string)> requests, Func<HttpResponseMessage> answer)
        : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                                     CancellationToken cancellationToken)
        {
            requests.Add((request, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return answer();
        }
    }
}
