using System.Net.Http;
using System.Text.Json;
using NorlaZa.Borne.Camera;
using NorlaZa.Borne.Printing;

namespace NorlaZa.Borne.Core;

/// <summary>
/// Résultat de la vérification d'un ticket.
/// </summary>
public enum TicketCheck
{
    /// <summary>
    /// Only Valide lets the guest continue; every other value is a reason for refusal.
    /// </summary>
    Valide,             // ticket valide
    DejaUtilise,        // consommé
    Inconnu,            // pas dans la base
    Annule,             // annulé
    TropTot,            // trop tôt
    Expire,             // la session est passée
}
