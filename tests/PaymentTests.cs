using NorlaZa.Borne.Core;
using NorlaZa.Borne.Payment;

namespace NorlaZa.Borne.Tests;

public sealed class PaymentTests
{
    [Fact]
    public async Task TheConfiguredTerminalApprovesThenCancels()
    {
        // The default configuration's terminal is the simulated one.
        var terminal = PaymentTerminals.Create(new BorneConfig().Paiement.Terminal);
        var sim = Assert.IsType<SimulatedTerminal>(terminal);
        Assert.True(terminal.Ready);

        var paid = terminal.RequestAsync(500, CancellationToken.None);
        sim.SimulateApproval();
        Assert.Equal(PaymentOutcome.Approved, (await paid).Outcome);

        using var cts = new CancellationTokenSource();
        var cancelled = terminal.RequestAsync(500, cts.Token);
        // The request stays pending until the token is cancelled. It then ends with Cancelled
        // rather than throwing.
        Assert.False(cancelled.IsCompleted);
        cts.Cancel();
        Assert.Equal(PaymentOutcome.Cancelled, (await cancelled).Outcome);
    }

    [Fact]
    public async Task NayaxIsNotReadyAndAnswersUnavailable()
    {
        // The spaces around the name are ignored.
        var terminal = PaymentTerminals.Create(" Nayax ");
        Assert.False(terminal.Ready);
        Assert.Equal(PaymentOutcome.Unavailable, (await terminal.RequestAsync(500, CancellationToken.None)).Outcome);
    }
}
