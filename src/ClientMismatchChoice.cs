/*
 * Three outcomes for a client mismatch: none chosen, repair, or play anyway.
 */
namespace FennoTo;

public enum ClientMismatchChoice
{
    None,
    Repair,
    PlayAnyway
}
