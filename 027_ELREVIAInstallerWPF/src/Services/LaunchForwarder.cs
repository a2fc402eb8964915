/*
 * Forwards command-line launches from a later copy of the program to the first copy over a named
 * pipe. Receive is called through the messenger; it connects as a pipe client and writes the
 * LaunchMessage as JSON. On start, the hosted service begins a listen loop only in the first
 * instance. Each message it reads has its Args run by CliRunner.OnStartup on the UI dispatcher.
 * StopAsync cancels the shared token, which ends the loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Hosting;

namespace ELREVIA.Installer.WPF.Services;

/// <summary>Hands a second copy's <see cref="LaunchMessage"/> to the running copy over a named pipe; the running copy carries its verbs out with the CliRunner.</summary>
internal sealed class LaunchForwarder : IRecipient<LaunchMessage>, IHostedService
{
    /// <summary>
    /// Sender and listener both build the name from the assembly name, so they meet on the same
    /// pipe.
    /// </summary>
    private static readonly string PipeName = Assembly.GetExecutingAssembly().GetName().Name + ".launch";
    private readonly CliRunner _runner;
    private readonly CancellationTokenSource _stop = new();

    public LaunchForwarder(IMessenger messenger, CliRunner runner)
    {
        _runner = runner;
        messenger.Register(this);
    }

    public void Receive(LaunchMessage message)
    {
        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
        // Throws a TimeoutException if no server accepts within five seconds.
        client.Connect(TimeSpan.FromSeconds(5));
        JsonSerializer.Serialize(client, message);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (App.SingleInstance?.IsFirstInstance == true)
            _ = ListenAsync(_stop.Token);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stop.Cancel();
        return Task.CompletedTask;
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Each pass makes a new server that allows one connection and disposes it at the end
            // of the pass, so the next client connects to the next pass's server.
            await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                // The startup run is awaited before the loop listens again, so forwarded launches
                // are handled one at a time.
                if (await JsonSerializer.DeserializeAsync<LaunchMessage>(server, cancellationToken: cancellationToken).ConfigureAwait(false) is { } message)
                    await App.Current.Dispatcher.InvokeAsync(() => _runner.OnStartup(message.Args)).Task.Unwrap().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from StopAsync ends the loop.
                return;
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // A copy that broke off or sent no launch message: wait for the next one.
            }
        }
    }
}
