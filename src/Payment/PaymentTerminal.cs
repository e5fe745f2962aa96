namespace NorlaZa.Borne.Payment;

/// <summary>
/// Message defaults to empty; Cancelled results from the simulated reader carry no text.
/// </summary>
public sealed record PaymentResult(PaymentOutcome Outcome, string Message = "");

/// <summary>
/// Reader that takes a payment for a paid photo sortie (template price in cents). Implementations: a
/// simulation for tests and demos, and the Nayax reader (not yet integrated).
/// </summary>
public interface IPaymentTerminal
{
    string Name { get; }

    /// <summary>The hardware or SDK is in place (false until an integration lands).</summary>
    bool Ready { get; }

    /// <summary>Takes a payment of <paramref name="amountCents"/> (cents, same currency as the station's);
    /// returns once the card is approved, declined, cancelled by the client or unavailable.</summary>
    Task<PaymentResult> RequestAsync(int amountCents, CancellationToken ct);
}

/// <summary>
/// Test/demo reader: the operator (or a rehearsal through the UI) approves or declines the pending payment.
/// </summary>
public sealed class SimulatedTerminal : IPaymentTerminal
{
    /// <summary>
    /// Only the most recent request can be answered; an earlier one left pending is never completed
    /// unless its token is cancelled.
    /// </summary>
    private TaskCompletionSource<PaymentResult>? _current;

    public string Name => "Simulation (tests)";
    public bool Ready => true;

    public Task<PaymentResult> RequestAsync(int amountCents, CancellationToken ct)
    {
        // Continuations run asynchronously so that a UI-thread approval click does not run the
        // awaiting payment flow inline.
        var tcs = new TaskCompletionSource<PaymentResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult makes cancellation and a later approval or decline harmless whichever comes
        // second; the registration is never disposed.
        ct.Register(() => tcs.TrySetResult(new PaymentResult(PaymentOutcome.Cancelled)));
        _current = tcs;
        return tcs.Task;
    }

    /// <summary>Approves the pending payment.</summary>
    public void SimulateApproval() => _current?.TrySetResult(new PaymentResult(PaymentOutcome.Approved, "Paiement simulé"));

    /// <summary>Declines the pending payment.</summary>
    public void SimulateDecline() => _current?.TrySetResult(new PaymentResult(PaymentOutcome.Declined, "Carte refusée (simulation)"));
}

/// <summary>Placeholder until the Nayax reader integration is implemented.</summary>
public sealed class NayaxTerminal : IPaymentTerminal
{
    public string Name => "Nayax";
    /// <summary>
    /// Not ready, and every request returns Unavailable at once rather than waiting for a card.
    /// </summary>
    public bool Ready => false;
    public Task<PaymentResult> RequestAsync(int amountCents, CancellationToken ct)
        => Task.FromResult(new PaymentResult(PaymentOutcome.Unavailable, "Lecteur Nayax pas encore intégré (SDK Marshall en attente)."));
}

public static class PaymentTerminals
{
    /// <summary>Built from the borne config: "nayax" for the real reader, simulation otherwise.</summary>
    public static IPaymentTerminal Create(string? kind) => (kind ?? "").Trim().ToLowerInvariant() switch
    {
        "nayax" => new NayaxTerminal(),
        _ => new SimulatedTerminal(),
    };
}
