/*
 * Record holding a diagnostic code with its message and action text.
 */
namespace AllaZo;
public sealed record DiagnosticDescription(string Code,string Message,string Action);
