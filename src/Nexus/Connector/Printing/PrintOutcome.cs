/*
 * The result of one print attempt: Printed has no error, while Failed carries a code and a message
 * that the engine logs and reports.
 */
namespace Nexus.Connector.Printing;

public enum PrintOutcomeKind { Printed, Failed }

public sealed record PrintOutcome(PrintOutcomeKind Kind, string? ErrorCode = null, string? ErrorMessage = null)
{
    public static readonly PrintOutcome Printed = new(PrintOutcomeKind.Printed);

    public static PrintOutcome Failed(string code, string message) => new(PrintOutcomeKind.Failed, code, message);
}
