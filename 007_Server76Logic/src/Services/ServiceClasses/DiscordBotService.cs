/*
 * Runs a Discord bot that turns "!"-prefixed chat messages into commands. Init resolves the shared
 * CommandService and hands MainAsync to SafeTask.Start. MainAsync loads this assembly's command
 * modules, subscribes HandleCommandAsync to incoming messages, logs in with the configured bot
 * token and starts the client. HandleCommandAsync sends each command either to the modules or to
 * the server's CommandService.
 */
using Discord;
using Discord.Commands;
using Discord.WebSocket;
using Server76.Common;
using Server76.Logic.Common;

namespace Server76.Logic.Services.ServiceClasses;

internal class DiscordBotService : ServiceBase
{
    private readonly DiscordSocketClient _client;
    /// <summary>
    /// Set in Init, and again on the first message if it is still null.
    /// </summary>
    private CommandService service;
    // The Discord command modules (DiscordModules/AdminConsole), tried before the server commands.
    private readonly Discord.Commands.CommandService modules = new();

    public DiscordBotService()
    {
        _client = new DiscordSocketClient(new DiscordSocketConfig
        {
            LogLevel = LogSeverity.Info,
            // Commands are read from the message text.
            GatewayIntents = GatewayIntents.AllUnprivileged | GatewayIntents.MessageContent,
        });

        _client.Log += Log;
    }

    public override void Init()
    {
        service = ServiceHost.GetService<CommandService>();

        Logging.Write(LogLevel.Information, "Initializing Discord Bot Service Instance...");
        SafeTask.Start(async () => { await MainAsync(); }, default);
    }

    public override void Dispose()
    {
        base.Dispose();
        _client?.Dispose();
    }

    private static Task Log(LogMessage message)
    {
        // Every Discord severity is written at Information level.
        Logging.Write(LogLevel.Information, message.Message);
        return Task.CompletedTask;
    }

    private async Task MainAsync()
    {
        Logging.Write(LogLevel.Information, "Starting Discord Client");
        await modules.AddModulesAsync(typeof(DiscordBotService).Assembly, null);
        // Subscribed before StartAsync, so the handler is in place once messages arrive.
        _client.MessageReceived += HandleCommandAsync;

        await _client.LoginAsync(TokenType.Bot, Settings.Instance.DiscordAPIKey);
        await _client.SetGameAsync("Server76");

        await _client.StartAsync();

        // A delay of -1 never completes, keeping MainAsync pending.
        await Task.Delay(-1);
    }

    private async Task HandleCommandAsync(SocketMessage arg)
    {
        if (service == null)
            service = ServiceHost.GetService<CommandService>();

        if (arg is not SocketUserMessage message)
            return;

        if (message.Author.Id == _client.CurrentUser.Id || message.Author.IsBot)
            return;

        if (message.Content.StartsWith("!"))
        {
            // A module command answers in the channel and runs for a guild administrator only; any
            // other text after the "!" is a server command, run as guest, whose output goes to the
            // author.
            bool admin = message.Author is SocketGuildUser guildUser && guildUser.GuildPermissions.Administrator;
            // Position 1 skips the "!" so modules see the command name; for non-admins the result
            // stays null.
            var result = admin ? await modules.ExecuteAsync(new SocketCommandContext(_client, message), 1, null) : null;
            // The admin test comes first, so the result is only read when it is not null.
            if (!admin || result.Error == CommandError.UnknownCommand)
                await arg.Author.SendMessageAsync(service.Execute("*", arg.Content.Substring(1)));
        }
    }
}
