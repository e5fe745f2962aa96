namespace NorlaZa.Borne.Payment;

public interface IPaymentTerminal
{
    string Name { get; }
    bool Ready { get; }
    /// <summary>
    /// Amount is a whole number of cents, so callers convert before calling.
    /// </summary>
    Task<PaymentResult> RequestAsync(int amountCents, CancellationToken ct);
}

public enum PaymentOutcome { Approved, Declined, Cancelled, Unavailable }
