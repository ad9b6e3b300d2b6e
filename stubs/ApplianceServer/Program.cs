// Stand-in for the appliance server (the secure file-transfer server ZendaRex is a client of),
// which can't be had here. It keeps its state in memory and reads accounts, filedrops and server
// settings from the config file named by --config (appliance.json in this folder).
// Start: dotnet run --project stubs/ApplianceServer -- --urls http://127.0.0.1:5080 --config stubs/ApplianceServer/appliance.json
using System;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

namespace ApplianceServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var configPath = builder.Configuration["config"] ?? Path.Combine(AppContext.BaseDirectory, "appliance.json");
            var config = JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(configPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var store = new Store(config);

            var app = builder.Build();
            AccountApi.Map(app, store);
            AttachmentApi.Map(app, store);
            MessageApi.Map(app, store);
            InboxApi.Map(app, store);
            FileDropApi.Map(app, store);
            ShareApi.Map(app, store);
            SignInPages.Map(app, store);
            app.Run();
        }
    }
}
