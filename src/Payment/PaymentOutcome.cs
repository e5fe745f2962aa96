/*
 * Lists the four results a payment attempt can end with.
 */
namespace NorlaZa.Borne.Payment;

public enum PaymentOutcome { Approved, Declined, Cancelled, Unavailable }
