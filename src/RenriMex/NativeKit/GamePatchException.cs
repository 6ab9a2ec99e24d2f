/*
 * Exception type that carries a message and its underlying cause.
 */
namespace RenriMex.NativeKit;

internal sealed class GamePatchException(string message, Exception inner) : Exception(message, inner)
{
}
