// Stands in for ASP.NET Core 8's minimal hosting (Microsoft.AspNetCore.Builder.WebApplication and its
// builder) and Kestrel's ConfigureKestrel, which net48 cannot have: only the members LocalApi calls,
// handed on to Kestrel 2.3's WebHostBuilder (packages Microsoft.AspNetCore.Server.Kestrel and
// Microsoft.AspNetCore.Hosting).
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Builder
{
    public sealed class WebApplicationOptions
    {
        /// <summary>LocalApi passes none; Kestrel 2.3's builder here has no command-line provider.</summary>
        public string[]? Args { get; init; }
        public string? ContentRootPath { get; init; }
    }

    public sealed class WebApplicationBuilder
    {
        // The slim builder adds Kestrel and no logging provider of its own; what Logging holds is
        // added to the host's services when it is built.
        private readonly ServiceCollection logging = new();
        private readonly WebHostBuilder host = new();
        internal WebApplicationBuilder(WebApplicationOptions options)
        {
            host.UseKestrel();
            if (options.ContentRootPath != null) host.UseContentRoot(options.ContentRootPath);
            Logging = new LoggingServices(logging);
        }
        public ILoggingBuilder Logging { get; }
        public IWebHostBuilder WebHost => host;
        public WebApplication Build()
        {
            host.ConfigureServices(services => { foreach (var d in logging) services.Add(d); });
            return new WebApplication(host);
        }
        private sealed class LoggingServices(IServiceCollection services) : ILoggingBuilder
        {
            public IServiceCollection Services { get; } = services;
        }
    }

    public sealed class WebApplication : IAsyncDisposable
    {
        private readonly IWebHost host;
        private RequestDelegate? terminal;
        internal WebApplication(IWebHostBuilder builder)
        {
            // A request that reaches no terminal delegate gets 404, as in ASP.NET Core.
            host = builder.Configure(a => a.Run(c => { if (terminal != null) return terminal(c); c.Response.StatusCode = 404; return Task.CompletedTask; })).Build();
        }
        public static WebApplicationBuilder CreateSlimBuilder(WebApplicationOptions options) => new(options);
        public void Run(RequestDelegate handler) => terminal = handler;
        public Task StartAsync(CancellationToken cancellationToken = default) => host.StartAsync(cancellationToken);
        public Task StopAsync(CancellationToken cancellationToken = default) => host.StopAsync(cancellationToken);
        public ValueTask DisposeAsync() { host.Dispose(); return default; }
    }
}

namespace Microsoft.AspNetCore.Hosting
{
    public static class KestrelConfiguration
    {
        /// <summary>Kestrel's options, set when the host builds its services.</summary>
        public static IWebHostBuilder ConfigureKestrel(this IWebHostBuilder hostBuilder, Action<KestrelServerOptions> options) => hostBuilder.ConfigureServices(services => services.Configure(options));
    }
}
